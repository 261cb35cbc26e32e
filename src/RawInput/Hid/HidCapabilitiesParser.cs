using KeyBindings.RawInput.Native;

namespace KeyBindings.RawInput.Hid;

/// <summary>
/// Reads the input button and hat switch capabilities out of a device's preparsed data.
/// </summary>
internal static class HidCapabilitiesParser
{
    /// <summary>
    /// Null when HidP_GetCaps or the caps lists can't be read.
    /// </summary>
    public static HidDeviceCapabilities? Parse(nint preparsedData)
    {
        // HidP_ calls report status codes rather than a bool, so only an exact match with the
        // success code passes.
        if (HidInterop.HidP_GetCaps(preparsedData, out var caps) != HidInterop.HIDP_STATUS_SUCCESS)
            return null;

        var buttonCaps = new HIDP_BUTTON_CAPS[caps.NumberInputButtonCaps];
        // Passed by ref, so the call can lower it to the number of entries actually filled. Only
        // that many are taken below.
        var buttonCapsLength = caps.NumberInputButtonCaps;
        // A count of zero skips the call, so a device without buttons still parses, with an empty
        // list.
        if (buttonCapsLength > 0 &&
            HidInterop.HidP_GetButtonCaps(HidInterop.HidP_Input, buttonCaps, ref buttonCapsLength, preparsedData) != HidInterop.HIDP_STATUS_SUCCESS)
            return null;

        var valueCaps = new HIDP_VALUE_CAPS[caps.NumberInputValueCaps];
        var valueCapsLength = caps.NumberInputValueCaps;
        if (valueCapsLength > 0 &&
            HidInterop.HidP_GetValueCaps(HidInterop.HidP_Input, valueCaps, ref valueCapsLength, preparsedData) != HidInterop.HIDP_STATUS_SUCCESS)
            return null;

        var buttons = buttonCaps.Take(buttonCapsLength)
            .Where(b => b.UsagePage == HidInterop.HID_USAGE_PAGE_BUTTON)
            .Select(b => new HidButtonCapability(b.UsagePage, b.ReportID, b.LinkCollection, b.UsageMin, b.IsRange ? b.UsageMax : b.UsageMin))
            .ToList();

        var povs = valueCaps.Take(valueCapsLength)
            .Where(v => v.UsagePage == RawInputInterop.USAGE_PAGE_GENERIC_DESKTOP && v.UsageMin == HidInterop.HID_USAGE_GENERIC_HATSWITCH)
            .Select((v, index) => new HidPovCapability(index, v.ReportID, v.LinkCollection, v.LogicalMin, v.LogicalMax))
            .ToList();

        return new HidDeviceCapabilities
        {
            Buttons = buttons,
            Povs = povs,
            UsesReportIds = buttons.Any(b => b.ReportId != 0) || povs.Any(p => p.ReportId != 0),
            InputReportByteLength = caps.InputReportByteLength
        };
    }
}
