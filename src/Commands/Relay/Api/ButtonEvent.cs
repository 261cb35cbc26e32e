/*
 * Payload for a joystick button press or release, keyed by device id and button index.
 */
namespace KeyBindings.Commands.Relay.Api;

public class ButtonEvent
{
    public required int Index { get; set; }
    public required string DeviceId { get; set; }
    public bool Pressed { get; set; }
}
