using System.Runtime.InteropServices;

namespace KeyBindings.RawInput.Native;

/// <summary>
/// user32.dll Raw Input and message-only window calls; failures of the Raw Input calls are
/// uint.MaxValue, as Windows returns (UINT)-1.
/// </summary>
internal static class RawInputInterop
{
    /// <summary>
    /// RAWINPUTHEADER.dwType values.
    /// </summary>
    public const uint RIM_TYPEKEYBOARD = 1;
    public const uint RIM_TYPEHID = 2;

    /// <summary>
    /// Makes GetRawInputData copy the whole RAWINPUT, header and data.
    /// </summary>
    public const uint RID_INPUT = 0x10000003;

    /// <summary>
    /// GetRawInputDeviceInfoW commands. For RIDI_DEVICENAME the size is counted in characters, for
    /// the others in bytes.
    /// </summary>
    public const uint RIDI_PREPARSEDDATA = 0x20000005;
    public const uint RIDI_DEVICENAME = 0x20000007;
    public const uint RIDI_DEVICEINFO = 0x2000000b;

    /// <summary>
    /// INPUTSINK delivers input while the window is not in the foreground and needs a target
    /// window. DEVNOTIFY adds WM_INPUT_DEVICE_CHANGE messages.
    /// </summary>
    public const uint RIDEV_INPUTSINK = 0x00000100;
    public const uint RIDEV_DEVNOTIFY = 0x00002000;

    /// <summary>
    /// Usage page and usages used to register Raw Input devices.
    /// </summary>
    public const ushort USAGE_PAGE_GENERIC_DESKTOP = 0x01;
    public const ushort USAGE_JOYSTICK = 0x04;
    public const ushort USAGE_GAMEPAD = 0x05;
    public const ushort USAGE_KEYBOARD = 0x06;
    public const ushort USAGE_MULTI_AXIS = 0x08;

    public const uint WM_DESTROY = 0x0002;
    public const uint WM_CLOSE = 0x0010;
    public const uint WM_INPUT_DEVICE_CHANGE = 0x00FE;
    public const uint WM_INPUT = 0x00FF;

    /// <summary>
    /// wParam of WM_INPUT_DEVICE_CHANGE for an added device. Any other value means removal.
    /// </summary>
    public const nint GIDC_ARRIVAL = 1;
    /// <summary>
    /// Used as parent, it creates a message-only window that has no UI but still receives posted
    /// and Raw Input messages.
    /// </summary>
    public static readonly nint HWND_MESSAGE = -3;

    /// <summary>
    /// A delegate handed to native code must stay referenced for as long as the window lives, or
    /// the collector can free it under a pending callback.
    /// </summary>
    public delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// A null array makes the call store the device count in puiNumDevices. cbSize is the size of
    /// one RAWINPUTDEVICELIST.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint GetRawInputDeviceList(
        [In, Out] RAWINPUTDEVICELIST[]? pRawInputDeviceList,
        ref uint puiNumDevices,
        uint cbSize);

    /// <summary>
    /// Called with a zero pData, it writes the required size to pcbSize.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint GetRawInputDeviceInfoW(nint hDevice, uint uiCommand, nint pData, ref uint pcbSize);

    /// <summary>
    /// Also sizes with a zero pData. cbSizeHeader must be the size of RAWINPUTHEADER.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint GetRawInputData(nint hRawInput, uint uiCommand, nint pData, ref uint pcbSize, uint cbSizeHeader);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] pRawInputDevices, uint uiNumDevices, uint cbSize);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern ushort RegisterClassExW(ref WNDCLASSEXW lpwcx);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnregisterClassW(string lpClassName, nint hInstance);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern nint CreateWindowExW(
        uint dwExStyle, string lpClassName, string? lpWindowName, uint dwStyle,
        int x, int y, int nWidth, int nHeight,
        nint hWndParent, nint hMenu, nint hInstance, nint lpParam);

    [DllImport("user32.dll")]
    public static extern nint DefWindowProcW(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyWindow(nint hWnd);

    /// <summary>
    /// Returns -1 on error and 0 on WM_QUIT, so it is int rather than bool.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern int GetMessageW(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool TranslateMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    public static extern nint DispatchMessageW(ref MSG lpMsg);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PostMessageW(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    public static extern void PostQuitMessage(int nExitCode);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandleW(string? lpModuleName);
}
