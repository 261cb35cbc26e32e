namespace KeyBindings.RawInput;

/// <summary>
/// Device information for a HID device found via Raw Input.
/// </summary>
public sealed class RawInputDeviceInfo
{
    /// <summary>
    /// Id is the Raw Input handle as a string, so it is valid only while the device stays
    /// connected.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required int ButtonCount { get; init; }
    public required int PovCount { get; init; }
    /// <summary>
    /// Always zero, because axis data is not collected.
    /// </summary>
    public required int AxisCount { get; init; }
    public required string ProductId { get; init; }  // VID:PID format
    public required string UsagePage { get; init; }  // e.g., "Generic Desktop (0x01)"
    public required string Usage { get; init; }      // e.g., "Gamepad (0x05)"
    public required bool IsMonitored { get; init; }  // Whether we're actively monitoring this device
}
