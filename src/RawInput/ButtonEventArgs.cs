namespace KeyBindings.RawInput;

/// <summary>
/// DeviceId is the device handle rendered as a decimal string.
/// </summary>
public sealed class ButtonEventArgs : EventArgs
{
    public required string DeviceId { get; init; }
    public required string DeviceName { get; init; }
    public required int ButtonIndex { get; init; }
    public required bool IsPressed { get; init; }
}
