namespace KeyBindings.RawInput;

/// <summary>
/// Value is passed through unchanged from the device's hat report.
/// </summary>
public sealed class PovEventArgs : EventArgs
{
    public required string DeviceId { get; init; }
    public required string DeviceName { get; init; }
    public required int PovIndex { get; init; }
    public required int Value { get; init; }
}
