/*
 * Payload for a non-modifier key press, with modifier flags and text such as "Ctrl+Shift+"
 * followed by the key name.
 */
namespace KeyBindings.Commands.Relay.Api;

public class KeyboardEvent
{
    public required int KeyCode { get; set; }
    public required bool Ctrl { get; set; }
    public required bool Shift { get; set; }
    public required bool Alt { get; set; }
    public required string Text { get; set; }
}
