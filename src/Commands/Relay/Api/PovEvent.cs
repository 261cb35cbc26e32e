/*
 * Payload for a POV hat change; the relay logs a Value of -1 as centered.
 */
namespace KeyBindings.Commands.Relay.Api;

public class PovEvent
{
    public required int Index { get; set; }
    public required int Value { get; set; }
    public required string DeviceId { get; set; }
}
