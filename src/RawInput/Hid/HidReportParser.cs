using KeyBindings.RawInput.Native;

namespace KeyBindings.RawInput.Hid;

/// <summary>
/// Reads pressed buttons and hat values out of input reports through the HidP calls.
/// </summary>
internal sealed class HidReportParser(nint preparsedData, HidDeviceCapabilities capabilities, bool verbose)
{
    /// <summary>
    /// The caps grouped by report ID once, rather than filtered again for every report.
    /// </summary>
    private readonly ILookup<byte, HidButtonCapability> buttonsByReportId = capabilities.Buttons.ToLookup(b => b.ReportId);
    private readonly ILookup<byte, HidPovCapability> povsByReportId = capabilities.Povs.ToLookup(p => p.ReportId);

    /// <summary>
    /// Reads only the caps of the report's own ID (0 when the device numbers no reports); null when
    /// the report holds none of them or a HidP call refuses it.
    /// </summary>
    public HidReportState? Parse(nint report, uint length, byte? reportId)
    {
        var id = reportId ?? 0;
        var buttons = buttonsByReportId[id];
        var povs = povsByReportId[id];
        if (!buttons.Any() && !povs.Any())
            return null;

        var state = new HidReportState();

        foreach (var button in buttons)
        {
            var usages = new ushort[button.UsageMax - button.UsageMin + 1];
            var usageLength = (uint)usages.Length;
            var status = HidInterop.HidP_GetUsages(HidInterop.HidP_Input, button.UsagePage, button.LinkCollection,
                usages, ref usageLength, preparsedData, report, length);
            if (!Succeeded(status, "HidP_GetUsages"))
                return null;

            // Button usages count from 1, indices from 0.
            foreach (var usage in usages.Take((int)usageLength))
                state.PressedButtons.Add(usage - 1);
        }

        foreach (var pov in povs)
        {
            var status = HidInterop.HidP_GetUsageValue(HidInterop.HidP_Input, RawInputInterop.USAGE_PAGE_GENERIC_DESKTOP,
                pov.LinkCollection, HidInterop.HID_USAGE_GENERIC_HATSWITCH, out var value, preparsedData, report, length);
            if (!Succeeded(status, "HidP_GetUsageValue"))
                return null;

            // A value outside the logical range is the hat's null state: centred.
            var povValue = (int)value;
            state.PovValues[pov.Index] = povValue < pov.LogicalMin || povValue > pov.LogicalMax ? -1 : povValue;
        }

        return state;
    }

    private bool Succeeded(int status, string call)
    {
        if (status == HidInterop.HIDP_STATUS_SUCCESS)
            return true;

        if (verbose)
            Console.WriteLine($"[HID]   {call} failed: 0x{status:X8}");
        return false;
    }
}
