using System.Runtime.InteropServices;

namespace KeyBindings.RawInput.Native;

/// <summary>
/// One entry of GetRawInputDeviceList: the device handle and its RIM_TYPE* kind.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct RAWINPUTDEVICELIST
{
    public nint Device;
    public uint Type;
}

[StructLayout(LayoutKind.Sequential)]
internal struct RAWINPUTHEADER
{
    public uint Type;
    /// <summary>
    /// Size of the whole RAWINPUT block, header included.
    /// </summary>
    public uint Size;
    public nint Device;
    public nint WParam;
}

/// <summary>
/// Followed in memory by Count reports of SizeHid bytes each.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct RAWHID
{
    public uint SizeHid;
    public uint Count;
}

[StructLayout(LayoutKind.Sequential)]
internal struct RAWKEYBOARD
{
    public ushort MakeCode;
    public ushort Flags;
    public ushort Reserved;
    public ushort VKey;
    public uint Message;
    public uint ExtraInformation;
}

[StructLayout(LayoutKind.Sequential)]
internal struct RID_DEVICE_INFO_HID
{
    public uint VendorId;
    public uint ProductId;
    public uint VersionNumber;
    public ushort UsagePage;
    public ushort Usage;
}

/// <summary>
/// The union's largest member is the keyboard's six DWORDs, hence the fixed 32 bytes; only the HID
/// member is read.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 32)]
internal struct RID_DEVICE_INFO
{
    [FieldOffset(0)] public uint Size;
    [FieldOffset(4)] public uint Type;
    [FieldOffset(8)] public RID_DEVICE_INFO_HID Hid;
}

[StructLayout(LayoutKind.Sequential)]
internal struct RAWINPUTDEVICE
{
    public ushort UsagePage;
    public ushort Usage;
    public uint Flags;
    public nint Target;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct WNDCLASSEXW
{
    public uint Size;
    public uint Style;
    public nint WndProc;
    public int ClsExtra;
    public int WndExtra;
    public nint Instance;
    public nint Icon;
    public nint Cursor;
    public nint Background;
    public string? MenuName;
    public string ClassName;
    public nint IconSmall;
}

[StructLayout(LayoutKind.Sequential)]
internal struct MSG
{
    public nint Window;
    public uint Message;
    public nint WParam;
    public nint LParam;
    public uint Time;
    public int PointX;
    public int PointY;
    public uint Private;
}

[StructLayout(LayoutKind.Sequential)]
internal struct HIDP_CAPS
{
    public ushort Usage;
    public ushort UsagePage;
    public ushort InputReportByteLength;
    public ushort OutputReportByteLength;
    public ushort FeatureReportByteLength;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    public ushort[] Reserved;
    public ushort NumberLinkCollectionNodes;
    public ushort NumberInputButtonCaps;
    public ushort NumberInputValueCaps;
    public ushort NumberInputDataIndices;
    public ushort NumberOutputButtonCaps;
    public ushort NumberOutputValueCaps;
    public ushort NumberOutputDataIndices;
    public ushort NumberFeatureButtonCaps;
    public ushort NumberFeatureValueCaps;
    public ushort NumberFeatureDataIndices;
}

/// <summary>
/// UsageMin and UsageMax share their place with NotRange.Usage: when IsRange is false, UsageMin
/// holds the single usage.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 72)]
internal struct HIDP_BUTTON_CAPS
{
    [FieldOffset(0)] public ushort UsagePage;
    [FieldOffset(2)] public byte ReportID;
    [FieldOffset(6)] public ushort LinkCollection;
    [FieldOffset(12)] [MarshalAs(UnmanagedType.U1)] public bool IsRange;
    [FieldOffset(56)] public ushort UsageMin;
    [FieldOffset(58)] public ushort UsageMax;
}

/// <summary>
/// As in HIDP_BUTTON_CAPS, UsageMin is NotRange.Usage when IsRange is false.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 72)]
internal struct HIDP_VALUE_CAPS
{
    [FieldOffset(0)] public ushort UsagePage;
    [FieldOffset(2)] public byte ReportID;
    [FieldOffset(6)] public ushort LinkCollection;
    [FieldOffset(12)] [MarshalAs(UnmanagedType.U1)] public bool IsRange;
    [FieldOffset(16)] [MarshalAs(UnmanagedType.U1)] public bool HasNull;
    [FieldOffset(18)] public ushort BitSize;
    [FieldOffset(40)] public int LogicalMin;
    [FieldOffset(44)] public int LogicalMax;
    [FieldOffset(56)] public ushort UsageMin;
    [FieldOffset(58)] public ushort UsageMax;
}
