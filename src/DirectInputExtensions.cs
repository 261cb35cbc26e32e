/*
 * Extension helpers over SharpDX DirectInput: one returns the attached game-control devices as a
 * list, the other names a POV hat reading.
 */
using SharpDX.DirectInput;

namespace KeyBindings;

public static class DirectInputExtensions
{
    private const int PovUp = 0;
    private const int PovRight = 9000;
    private const int PovDown = 18000;
    private const int PovLeft = 27000;
    private const int PovCentered = -1;

    public static List<DeviceInstance> GetGameControlDevices(this DirectInput directInput)
    {
        return directInput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly).ToList();
    }

    public static string Direction(this int povValue)
    {
        // Only the four cardinal angles and -1 match; diagonal readings such as 4500 fall through
        // to the raw-value text.
        return povValue switch
        {
            PovUp => "Up",
            PovRight => "Right",
            PovDown => "Down",
            PovLeft => "Left",
            PovCentered => "Centered",
            _ => $"Raw Value ({povValue})"
        };
    }
}
