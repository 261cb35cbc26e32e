using SharpDX;
using SharpDX.DirectInput;

namespace KeyBindings;

public static class JoystickExtensions
{
    public static bool HasForceFeedback(this Joystick e)
    {
        try
        {
            // Any device error while listing effects reads as having no force feedback.
            return e.GetEffects().Any();
        }
        catch (SharpDXException _)
        {
            return false;
        }
    }
}
