namespace KeyBindings.Commands.Relay;

/// <summary>
/// What a joystick binding's Index counts: a button, or a hat switch (POV).
/// </summary>
public enum ButtonType
{
    Button,
    Pov
}
