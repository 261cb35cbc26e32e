/*
 * Reports whether a joystick exposes any force-feedback effects, treating a SharpDX error during
 * the query as no support.
 */
using SharpDX;
using SharpDX.DirectInput;

namespace KeyBindings;

public static class JoystickExtensions
{
    public static bool HasForceFeedback(this Joystick joystick)
    {
        try
        {
            return joystick.GetEffects().Any();
        }
        catch (SharpDXException)
        {
            return false;
        }
    }
}
