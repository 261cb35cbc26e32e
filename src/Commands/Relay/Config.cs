/*
 * Holds the relay settings: a bind-mode flag, joystick and keyboard bindings, a device list and an
 * ignored-device list.
 */
namespace KeyBindings.Commands.Relay;

/// <summary>
/// Each list starts empty, so a freshly constructed Config has empty lists rather than null ones
/// unless a setter assigns null.
/// </summary>
public class Config
{
    public bool BindMode { get; set; } = false;

    public List<JoystickBinding> Joystick { get; set; } = new();

    public List<KeyboardBinding> Keyboard { get; set; } = new();

    public List<Device> Devices { get; set; } = new();

    public List<IgnoredDevice> IgnoredDevices { get; set; } = new();
}

public class JoystickBinding
{
    public string? DeviceId { get; set; }

    public int Index { get; set; }

    public ButtonType ButtonType { get; set; }

    public int Value { get; set; }
}

public class KeyboardBinding
{
    public string? Key { get; set; }

    public bool Ctrl { get; set; }

    public bool Alt { get; set; }

    public bool Shift { get; set; }

    public string? Text { get; set; }
}
