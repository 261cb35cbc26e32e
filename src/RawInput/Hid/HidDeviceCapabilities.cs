namespace KeyBindings.RawInput.Hid;

/// <summary>
/// The input buttons and hat switches of one HID device, read from its preparsed data.
/// </summary>
internal sealed class HidDeviceCapabilities
{
    public required IReadOnlyList<HidButtonCapability> Buttons { get; init; }
    public required IReadOnlyList<HidPovCapability> Povs { get; init; }
    public required bool UsesReportIds { get; init; }
    public required int InputReportByteLength { get; init; }

    public int ButtonCount => Buttons.Sum(b => b.UsageMax - b.UsageMin + 1);
    public int PovCount => Povs.Count;
}

/// <summary>
/// A range of button usages on one usage page; a single usage has UsageMin equal to UsageMax.
/// </summary>
internal sealed record HidButtonCapability(ushort UsagePage, byte ReportId, ushort LinkCollection, ushort UsageMin, ushort UsageMax);

/// <summary>
/// A hat switch; Index counts the device's hats from 0.
/// </summary>
internal sealed record HidPovCapability(int Index, byte ReportId, ushort LinkCollection, int LogicalMin, int LogicalMax);
