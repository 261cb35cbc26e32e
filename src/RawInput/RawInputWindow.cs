using System.Runtime.InteropServices;
using KeyBindings.RawInput.Native;

namespace KeyBindings.RawInput;

/// <summary>
/// A message-only window on its own thread that receives raw input from keyboards, joysticks,
/// gamepads and multi-axis controllers, and their arrival and removal notices.
/// </summary>
internal sealed class RawInputWindow : IDisposable
{
    private const string ClassName = "KeyBindingsRawInputWindow";

    /// <summary>
    /// Held in a field so the delegate handed to RegisterClassExW is never collected.
    /// </summary>
    private readonly RawInputInterop.WndProc _wndProc;
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _ready = new();
    private nint _instance;
    private nint _hwnd;
    private Exception? _startError;

    /// <summary>
    /// Raised on the window's thread with the HRAWINPUT of each WM_INPUT.
    /// </summary>
    public event Action<nint>? RawInputReceived;

    /// <summary>
    /// Raised on the window's thread with the device handle; true for an arrival, false for a
    /// removal.
    /// </summary>
    public event Action<nint, bool>? DeviceChanged;

    public RawInputWindow()
    {
        _wndProc = WindowProc;
        _thread = new Thread(MessageLoop) { IsBackground = true, Name = "RawInputWindow" };
        _thread.Start();
        _ready.Wait();

        if (_startError != null)
            throw _startError;
    }

    private void MessageLoop()
    {
        try
        {
            CreateWindowAndRegister();
        }
        catch (Exception ex)
        {
            _startError = ex;
            return;
        }
        finally
        {
            _ready.Set();
        }

        while (RawInputInterop.GetMessageW(out var msg, nint.Zero, 0, 0) > 0)
        {
            RawInputInterop.TranslateMessage(ref msg);
            RawInputInterop.DispatchMessageW(ref msg);
        }

        RawInputInterop.UnregisterClassW(ClassName, _instance);
    }

    private void CreateWindowAndRegister()
    {
        _instance = RawInputInterop.GetModuleHandleW(null);

        var windowClass = new WNDCLASSEXW
        {
            Size = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
            WndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
            Instance = _instance,
            ClassName = ClassName
        };
        if (RawInputInterop.RegisterClassExW(ref windowClass) == 0)
            throw new InvalidOperationException($"RegisterClassExW failed: {Marshal.GetLastPInvokeError()}");

        _hwnd = RawInputInterop.CreateWindowExW(0, ClassName, null, 0, 0, 0, 0, 0,
            RawInputInterop.HWND_MESSAGE, nint.Zero, _instance, nint.Zero);
        if (_hwnd == nint.Zero)
            throw new InvalidOperationException($"CreateWindowExW failed: {Marshal.GetLastPInvokeError()}");

        const uint flags = RawInputInterop.RIDEV_INPUTSINK | RawInputInterop.RIDEV_DEVNOTIFY;
        var devices = new[]
        {
            RawInputInterop.USAGE_KEYBOARD,
            RawInputInterop.USAGE_JOYSTICK,
            RawInputInterop.USAGE_GAMEPAD,
            RawInputInterop.USAGE_MULTI_AXIS
        }.Select(usage => new RAWINPUTDEVICE
        {
            UsagePage = RawInputInterop.USAGE_PAGE_GENERIC_DESKTOP,
            Usage = usage,
            Flags = flags,
            Target = _hwnd
        }).ToArray();

        if (!RawInputInterop.RegisterRawInputDevices(devices, (uint)devices.Length, (uint)Marshal.SizeOf<RAWINPUTDEVICE>()))
            throw new InvalidOperationException($"RegisterRawInputDevices failed: {Marshal.GetLastPInvokeError()}");
    }

    private nint WindowProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case RawInputInterop.WM_INPUT:
                RawInputReceived?.Invoke(lParam);
                break;

            case RawInputInterop.WM_INPUT_DEVICE_CHANGE:
                DeviceChanged?.Invoke(lParam, wParam == RawInputInterop.GIDC_ARRIVAL);
                return nint.Zero;

            case RawInputInterop.WM_DESTROY:
                RawInputInterop.PostQuitMessage(0);
                return nint.Zero;
        }

        return RawInputInterop.DefWindowProcW(hWnd, msg, wParam, lParam);
    }

    /// <summary>
    /// Closes the window, which ends the message loop, and waits for its thread.
    /// </summary>
    public void Dispose()
    {
        if (_hwnd != nint.Zero && _thread.IsAlive)
        {
            RawInputInterop.PostMessageW(_hwnd, RawInputInterop.WM_CLOSE, nint.Zero, nint.Zero);
            _thread.Join();
        }

        _ready.Dispose();
    }
}
