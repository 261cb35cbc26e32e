using System.Runtime.InteropServices;

namespace KeyBindings.RawInput.Native;

/// <summary>
/// hid.dll parser and product string calls, and the kernel32.dll file calls that open a device
/// path for HidD_GetProductString.
/// </summary>
internal static class HidInterop
{
    /// <summary>
    /// Status value the HidP_ parser calls return on success. Any other value is treated as
    /// failure.
    /// </summary>
    public const int HIDP_STATUS_SUCCESS = 0x00110000;

    /// <summary>
    /// HIDP_REPORT_TYPE.HidP_Input.
    /// </summary>
    public const int HidP_Input = 0;

    /// <summary>
    /// Button usage page. Usages on it number the buttons from 1.
    /// </summary>
    public const ushort HID_USAGE_PAGE_BUTTON = 0x09;
    /// <summary>
    /// Hat switch usage, read on the generic desktop page.
    /// </summary>
    public const ushort HID_USAGE_GENERIC_HATSWITCH = 0x39;

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why an open failed.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern nint CreateFile(
        string lpFileName, uint dwDesiredAccess, uint dwShareMode, nint lpSecurityAttributes,
        uint dwCreationDisposition, uint dwFlagsAndAttributes, nint hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CloseHandle(nint hObject);

    /// <summary>
    /// Returns a one-byte BOOLEAN, hence U1. The buffer receives a UTF-16 string, and its length is
    /// given in bytes.
    /// </summary>
    [DllImport("hid.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool HidD_GetProductString(nint hidDeviceObject, [Out] byte[] buffer, uint bufferLength);

    [DllImport("hid.dll")]
    public static extern int HidP_GetCaps(nint preparsedData, out HIDP_CAPS capabilities);

    /// <summary>
    /// The length goes in as the array capacity and comes back as the number of entries written.
    /// </summary>
    [DllImport("hid.dll")]
    public static extern int HidP_GetButtonCaps(
        int reportType, [In, Out] HIDP_BUTTON_CAPS[] buttonCaps, ref ushort buttonCapsLength, nint preparsedData);

    [DllImport("hid.dll")]
    public static extern int HidP_GetValueCaps(
        int reportType, [In, Out] HIDP_VALUE_CAPS[] valueCaps, ref ushort valueCapsLength, nint preparsedData);

    /// <summary>
    /// The length is in and out as well: capacity on entry, usages found on return.
    /// </summary>
    [DllImport("hid.dll")]
    public static extern int HidP_GetUsages(
        int reportType, ushort usagePage, ushort linkCollection, [In, Out] ushort[] usageList,
        ref uint usageLength, nint preparsedData, nint report, uint reportLength);

    [DllImport("hid.dll")]
    public static extern int HidP_GetUsageValue(
        int reportType, ushort usagePage, ushort linkCollection, ushort usage, out uint usageValue,
        nint preparsedData, nint report, uint reportLength);
}
