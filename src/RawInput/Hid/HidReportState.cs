namespace KeyBindings.RawInput.Hid;

/// <summary>
/// Buttons pressed in one report, by index from 0, and the hat values by POV index (-1 centred).
/// </summary>
internal sealed class HidReportState
{
    public HashSet<int> PressedButtons { get; } = new();
    public Dictionary<int, int> PovValues { get; } = new();
}
