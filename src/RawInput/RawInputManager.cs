using System.Runtime.InteropServices;
using Spectre.Console;

namespace KeyBindings.RawInput;

/// <summary>
/// Manages HID device discovery and input reading via Raw Input API.
/// </summary>
public sealed class RawInputManager : IDisposable
{
    /// <summary>
    /// The window delivers raw input and device arrival or removal notifications; the manager holds
    /// its events until Dispose.
    /// </summary>
    private readonly RawInputWindow _window;
    /// <summary>
    /// Both maps are keyed by the Raw Input device handle, which is also the header.Device value
    /// used to route each input report.
    /// </summary>
    private readonly Dictionary<nint, Devices.RawHidDevice> _hidDevices = new();
    private readonly Dictionary<nint, Devices.RawKeyboardDevice> _keyboardDevices = new();
    /// <summary>
    /// Guards both device maps, since arrivals are handled on a thread-pool task while input and
    /// removals come from the window.
    /// </summary>
    private readonly object _lock = new();
    private readonly CancellationTokenSource _cts = new();
    private bool _disposed;
    private readonly bool _verbose;
    /// <summary>
    /// Indexed by virtual key code, so only codes 0 to 255 are recorded; other codes still raise
    /// events but are not tracked.
    /// </summary>
    private readonly bool[] _keyState = new bool[256]; // Track state of all virtual keys

    public event EventHandler<ButtonEventArgs>? ButtonChanged;
    public event EventHandler<PovEventArgs>? PovChanged;
    public event EventHandler<KeyboardEventArgs>? KeyboardKeyChanged;
    public event EventHandler? DevicesChanged; // Fired when device list changes

    public RawInputManager(bool verbose = false)
    {
        _verbose = verbose;
        _window = new RawInputWindow();
        _window.RawInputReceived += OnRawInputReceived;
        _window.DeviceChanged += OnDeviceChanged;

        // Devices present at startup are added here; later ones arrive only through
        // OnDeviceChanged.
        EnumerateDevices();

        // Add virtual keyboard for keys without a device
        var virtualKeyboard = new Devices.RawKeyboardDevice(nint.Zero, "", "Virtual Keyboard");
        virtualKeyboard.KeyChanged += OnKeyboardKeyChanged;
        // Handle zero is taken by this entry, so input reports whose header carries a zero device
        // handle still reach a keyboard and update key state.
        _keyboardDevices[nint.Zero] = virtualKeyboard;
    }

    /// <summary>
    /// Returns all currently connected HID devices.
    /// </summary>
    public IReadOnlyList<RawInputDeviceInfo> GetDevices()
    {
        lock (_lock)
        {
            // A snapshot taken under the lock; Usage is always reported as zero here, unlike
            // GetAllHidDevices, which reads the real usage.
            return _hidDevices.Values.Select(d => new RawInputDeviceInfo
            {
                Id = d.DeviceId.ToString(),
                Name = d.Name,
                ButtonCount = d.ButtonCount,
                PovCount = d.PovCount,
                AxisCount = 0, // Raw Input doesn't provide axis info directly
                ProductId = $"{d.VendorId:X4}:{d.ProductId:X4}",
                UsagePage = FormatUsagePage(Native.RawInputInterop.USAGE_PAGE_GENERIC_DESKTOP),
                Usage = FormatUsage(Native.RawInputInterop.USAGE_PAGE_GENERIC_DESKTOP, 0),
                IsMonitored = true
            }).ToList();
        }
    }

    /// <summary>
    /// Checks if a virtual key code is currently pressed.
    /// </summary>
    /// <param name="virtualKey">The virtual key code to check.</param>
    /// <returns>True if the key is pressed, false otherwise.</returns>
    public bool IsKeyPressed(int virtualKey)
    {
        // Out-of-range codes report not pressed instead of throwing.
        if (virtualKey < 0 || virtualKey >= 256)
            return false;

        return _keyState[virtualKey];
    }

    /// <summary>
    /// Two-call pattern: the first call with a null array only fills deviceCount, the second fills
    /// the array; uint.MaxValue signals failure.
    /// </summary>
    private void EnumerateDevices()
    {
        uint deviceCount = 0;
        uint listSize = (uint)Marshal.SizeOf<Native.RAWINPUTDEVICELIST>();

        // Get device count
        if (Native.RawInputInterop.GetRawInputDeviceList(null, ref deviceCount, listSize) == uint.MaxValue || deviceCount == 0)
            return;

        // Get device list
        var devices = new Native.RAWINPUTDEVICELIST[deviceCount];
        if (Native.RawInputInterop.GetRawInputDeviceList(devices, ref deviceCount, listSize) == uint.MaxValue)
            return;

        lock (_lock)
        {
            foreach (var device in devices)
            {
                TryAddDevice(device.Device, device.Type);
            }
        }

        if (_verbose && _hidDevices.Count > 0)
        {
            AnsiConsole.MarkupLine($"[springgreen1]Found {_hidDevices.Count} HID device(s) via Raw Input[/]");
        }
    }

    private void TryAddDevice(nint deviceHandle, uint deviceType)
    {
        // Skips handles already known, so a repeated arrival notice or an overlap with startup
        // enumeration adds nothing twice.
        if (_hidDevices.ContainsKey(deviceHandle) || _keyboardDevices.ContainsKey(deviceHandle))
            return;

        var devicePath = GetDevicePath(deviceHandle);
        // A device without a readable path is ignored entirely, of either type.
        if (string.IsNullOrEmpty(devicePath))
            return;

        var deviceInfo = GetDeviceInfo(deviceHandle);

        switch (deviceType)
        {
            case Native.RawInputInterop.RIM_TYPEKEYBOARD:
                AddKeyboardDevice(deviceHandle, devicePath);
                break;

            case Native.RawInputInterop.RIM_TYPEHID:
                // Only HID devices on the Generic Desktop page with joystick, gamepad or
                // multi-axis usage are monitored; other HID devices are dropped.
                if (deviceInfo.HasValue && IsGameController(deviceInfo.Value.Hid))
                {
                    AddHidDevice(deviceHandle, devicePath, deviceInfo.Value.Hid);
                }
                break;
        }
    }

    private static bool IsGameController(Native.RID_DEVICE_INFO_HID hidInfo)
    {
        if (hidInfo.UsagePage != Native.RawInputInterop.USAGE_PAGE_GENERIC_DESKTOP)
            return false;

        return hidInfo.Usage is
            Native.RawInputInterop.USAGE_JOYSTICK or
            Native.RawInputInterop.USAGE_GAMEPAD or
            Native.RawInputInterop.USAGE_MULTI_AXIS;
    }

    private void AddKeyboardDevice(nint handle, string devicePath)
    {
        var name = GetDeviceName(devicePath) ?? "Keyboard";
        var device = new Devices.RawKeyboardDevice(handle, devicePath, name);
        device.KeyChanged += OnKeyboardKeyChanged;
        _keyboardDevices[handle] = device;

        if (_verbose)
            AnsiConsole.MarkupLine($"Registered keyboard: [blue]{Markup.Escape(name)}[/]");
    }

    /// <summary>
    /// Owns the preparsed data buffer: it is freed here on every early exit and on a constructor
    /// failure, and otherwise passes to the RawHidDevice.
    /// </summary>
    private void AddHidDevice(nint handle, string devicePath, Native.RID_DEVICE_INFO_HID hidInfo)
    {
        // Get preparsed data and parse capabilities
        var preparsedData = GetPreparsedData(handle);
        if (preparsedData == nint.Zero)
            return;

        // A null result means the capabilities could not be read, so the device is not monitored.
        var caps = Hid.HidCapabilitiesParser.Parse(preparsedData);
        if (caps is null)
        {
            Marshal.FreeHGlobal(preparsedData);
            return;
        }

        // Only monitor devices with buttons or POVs
        if (caps.ButtonCount == 0 && caps.PovCount == 0)
        {
            Marshal.FreeHGlobal(preparsedData);
            return;
        }

        var name = GetDeviceName(devicePath) ?? $"HID Device {hidInfo.VendorId:X4}:{hidInfo.ProductId:X4}";

        try
        {
            var device = new Devices.RawHidDevice(
                handle,
                devicePath,
                name,
                preparsedData,
                caps,
                (ushort)hidInfo.VendorId,
                (ushort)hidInfo.ProductId,
                _verbose);

            device.ButtonChanged += OnButtonChanged;
            device.PovChanged += OnPovChanged;

            _hidDevices[handle] = device;
        }
        catch
        {
            Marshal.FreeHGlobal(preparsedData);
            // The exception still propagates after freeing, so callers see the failure.
            throw;
        }

        if (_verbose)
        {
            AnsiConsole.MarkupLine($"Registered HID device: [blue]{Markup.Escape(name)}[/] " +
                $"[grey](Buttons: {caps.ButtonCount}, POVs: {caps.PovCount})[/]");
        }
    }

    /// <summary>
    /// Takes the lock itself, so callers must not already hold it; a handle is checked in both maps
    /// because the caller does not know its type.
    /// </summary>
    private void RemoveDevice(nint handle)
    {
        lock (_lock)
        {
            if (_hidDevices.TryGetValue(handle, out var device))
            {
                if (_verbose)
                    AnsiConsole.MarkupLine($"Device removed: [red]{Markup.Escape(device.Name)}[/]");

                // Handlers are detached before Dispose so a disposing device cannot raise events
                // into the manager.
                device.ButtonChanged -= OnButtonChanged;
                device.PovChanged -= OnPovChanged;
                device.Dispose();
                _hidDevices.Remove(handle);
            }

            if (_keyboardDevices.TryGetValue(handle, out var keyboard))
            {
                if (_verbose)
                    AnsiConsole.MarkupLine($"Keyboard removed: [red]{Markup.Escape(keyboard.Name)}[/]");

                keyboard.KeyChanged -= OnKeyboardKeyChanged;
                keyboard.Dispose();
                _keyboardDevices.Remove(handle);
            }
        }
    }

    /// <summary>
    /// Reads one input report with the size-query then read pattern; reports for unknown handles
    /// are silently dropped.
    /// </summary>
    private void OnRawInputReceived(nint hRawInput)
    {
        if (_disposed)
            return;

        uint bufferSize = 0;
        uint headerSize = (uint)Marshal.SizeOf<Native.RAWINPUTHEADER>();

        // Get required buffer size
        if (Native.RawInputInterop.GetRawInputData(
                hRawInput,
                Native.RawInputInterop.RID_INPUT,
                nint.Zero,
                ref bufferSize,
                headerSize) == uint.MaxValue || bufferSize == 0)
            return;

        // Allocate and read the data
        var buffer = Marshal.AllocHGlobal((int)bufferSize);
        try
        {
            var result = Native.RawInputInterop.GetRawInputData(
                hRawInput,
                Native.RawInputInterop.RID_INPUT,
                buffer,
                ref bufferSize,
                headerSize);

            if (result == uint.MaxValue)
                return;

            // Parse RAWINPUTHEADER to get device handle
            var header = Marshal.PtrToStructure<Native.RAWINPUTHEADER>(buffer);

            // Calculate pointer to HID data (after header)
            nint hidDataPtr = buffer + (int)headerSize;
            // Payload size is the total report size minus the header; for header.Size 40 and a
            // 24-byte header, 16 bytes are passed on.
            uint hidDataSize = header.Size - headerSize;

            // Dispatch runs under the lock so a concurrent removal cannot dispose the device
            // mid-report.
            lock (_lock)
            {
                switch (header.Type)
                {
                    case Native.RawInputInterop.RIM_TYPEKEYBOARD:
                        if (_keyboardDevices.TryGetValue(header.Device, out var keyboard))
                            keyboard.ProcessInput(hidDataPtr, hidDataSize);
                        break;

                    case Native.RawInputInterop.RIM_TYPEHID:
                        if (_hidDevices.TryGetValue(header.Device, out var hid))
                            hid.ProcessInput(hidDataPtr, hidDataSize);
                        break;
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private void OnDeviceChanged(nint deviceHandle, bool isArrival)
    {
        if (isArrival)
        {
            // Give the system a moment to enumerate the new device
            _ = Task.Delay(500, _cts.Token).ContinueWith(_ =>
            {
                if (_disposed) return;

                try
                {
                    var deviceInfo = GetDeviceInfo(deviceHandle);
                    // A null result means the device already vanished or cannot be queried, so
                    // nothing is added and no change is announced.
                    if (deviceInfo == null) return;

                    lock (_lock)
                    {
                        TryAddDevice(deviceHandle, deviceInfo.Value.Type);
                    }

                    // Raised even when TryAddDevice added nothing, such as for a non-controller
                    // device.
                    DevicesChanged?.Invoke(this, EventArgs.Empty);
                }
                catch
                {
                    // Ignore enumeration errors
                }
            }, TaskScheduler.Default);
        }
        else
        {
            RemoveDevice(deviceHandle);
            // Raised on every removal notice, whether or not the handle was being tracked.
            DevicesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Re-raises device events with the manager as sender and the handle converted to a string id.
    /// </summary>
    private void OnButtonChanged(object? sender, Devices.RawButtonEventArgs e)
    {
        ButtonChanged?.Invoke(this, new ButtonEventArgs
        {
            DeviceId = e.DeviceId.ToString(),
            DeviceName = e.DeviceName,
            ButtonIndex = e.ButtonIndex,
            IsPressed = e.IsPressed
        });
    }

    private void OnPovChanged(object? sender, Devices.RawPovEventArgs e)
    {
        PovChanged?.Invoke(this, new PovEventArgs
        {
            DeviceId = e.DeviceId.ToString(),
            DeviceName = e.DeviceName,
            PovIndex = e.PovIndex,
            Value = e.Value
        });
    }

    private void OnKeyboardKeyChanged(object? sender, Devices.RawKeyEventArgs e)
    {
        // Track pressed state for all keys
        if (e.VirtualKey >= 0 && e.VirtualKey < 256)
        {
            _keyState[e.VirtualKey] = e.IsPressed;
        }

        KeyboardKeyChanged?.Invoke(this, new KeyboardEventArgs
        {
            KeyCode = e.VirtualKey,
            IsPressed = e.IsPressed,
            IsExtended = e.IsExtended
        });
    }

    /// <summary>
    /// Gets all HID devices with their complete Usage Page and Usage information.
    /// </summary>
    public IReadOnlyList<RawInputDeviceInfo> GetAllHidDevices()
    {
        // Independent of the monitored maps: it re-enumerates every HID device, including ones not
        // monitored, so its counts can differ from GetDevices.
        uint deviceCount = 0;
        uint listSize = (uint)Marshal.SizeOf<Native.RAWINPUTDEVICELIST>();

        // Get device count
        if (Native.RawInputInterop.GetRawInputDeviceList(null, ref deviceCount, listSize) == uint.MaxValue || deviceCount == 0)
            return Array.Empty<RawInputDeviceInfo>();

        // Get device list
        var devices = new Native.RAWINPUTDEVICELIST[deviceCount];
        if (Native.RawInputInterop.GetRawInputDeviceList(devices, ref deviceCount, listSize) == uint.MaxValue)
            return Array.Empty<RawInputDeviceInfo>();

        var hidDevices = new List<RawInputDeviceInfo>();

        foreach (var device in devices)
        {
            if (device.Type != Native.RawInputInterop.RIM_TYPEHID)
                continue;

            var deviceInfo = GetDeviceInfo(device.Device);
            if (!deviceInfo.HasValue)
                continue;

            var hidInfo = deviceInfo.Value.Hid;
            var devicePath = GetDevicePath(device.Device);
            var name = devicePath != null ? GetDeviceName(devicePath) : null;
            name ??= $"HID Device {hidInfo.VendorId:X4}:{hidInfo.ProductId:X4}";

            // Calculate button and POV count
            int buttonCount = 0;
            int povCount = 0;

            // Preparsed data here serves only for counting and is always freed, unlike in
            // AddHidDevice, where it is kept.
            nint preparsedData = GetPreparsedData(device.Device);
            if (preparsedData != nint.Zero)
            {
                try
                {
                    var caps = Hid.HidCapabilitiesParser.Parse(preparsedData);
                    if (caps != null)
                    {
                        buttonCount = caps.ButtonCount;
                        povCount = caps.PovCount;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(preparsedData);
                }
            }

            hidDevices.Add(new RawInputDeviceInfo
            {
                Id = device.Device.ToString(),
                Name = name,
                ButtonCount = buttonCount,
                PovCount = povCount,
                AxisCount = 0,
                ProductId = $"{hidInfo.VendorId:X4}:{hidInfo.ProductId:X4}",
                UsagePage = FormatUsagePage(hidInfo.UsagePage),
                Usage = FormatUsage(hidInfo.UsagePage, hidInfo.Usage),
                IsMonitored = IsGameController(hidInfo)
            });
        }

        return hidDevices;
    }

    private static string FormatUsagePage(ushort usagePage)
    {
        return usagePage switch
        {
            0x01 => "Generic Desktop (0x01)",
            0x02 => "Simulation (0x02)",
            0x05 => "Game (0x05)",
            0x09 => "Button (0x09)",
            0x0C => "Consumer (0x0C)",
            _ => $"0x{usagePage:X2}"
        };
    }

    private static string FormatUsage(ushort usagePage, ushort usage)
    {
        if (usagePage == Native.RawInputInterop.USAGE_PAGE_GENERIC_DESKTOP)
        {
            return usage switch
            {
                0x01 => "Pointer (0x01)",
                0x02 => "Mouse (0x02)",
                0x04 => "Joystick (0x04)",
                0x05 => "Gamepad (0x05)",
                0x06 => "Keyboard (0x06)",
                0x07 => "Keypad (0x07)",
                0x08 => "Multi-axis (0x08)",
                _ => $"0x{usage:X2}"
            };
        }
        return $"0x{usage:X2}";
    }

    private static string? GetDevicePath(nint deviceHandle)
    {
        uint pathSize = 0;

        // Get path size
        Native.RawInputInterop.GetRawInputDeviceInfoW(
            deviceHandle,
            Native.RawInputInterop.RIDI_DEVICENAME,
            nint.Zero,
            ref pathSize);

        if (pathSize == 0)
            return null;

        // Allocate and get path
        var pathPtr = Marshal.AllocHGlobal((int)pathSize * 2); // Unicode chars
        try
        {
            var result = Native.RawInputInterop.GetRawInputDeviceInfoW(
                deviceHandle,
                Native.RawInputInterop.RIDI_DEVICENAME,
                pathPtr,
                ref pathSize);

            return result == uint.MaxValue ? null : Marshal.PtrToStringUni(pathPtr);
        }
        finally
        {
            Marshal.FreeHGlobal(pathPtr);
        }
    }

    private static Native.RID_DEVICE_INFO? GetDeviceInfo(nint deviceHandle)
    {
        var info = new Native.RID_DEVICE_INFO
        {
            Size = (uint)Marshal.SizeOf<Native.RID_DEVICE_INFO>()
        };

        uint infoSize = info.Size;
        var infoPtr = Marshal.AllocHGlobal((int)infoSize);
        try
        {
            // The structure's Size field must be written into the buffer before the call.
            Marshal.StructureToPtr(info, infoPtr, false);

            var result = Native.RawInputInterop.GetRawInputDeviceInfoW(
                deviceHandle,
                Native.RawInputInterop.RIDI_DEVICEINFO,
                infoPtr,
                ref infoSize);

            return result == uint.MaxValue ? null : Marshal.PtrToStructure<Native.RID_DEVICE_INFO>(infoPtr);
        }
        finally
        {
            Marshal.FreeHGlobal(infoPtr);
        }
    }

    /// <summary>
    /// On success the caller owns the returned buffer and must free it with FreeHGlobal; zero means
    /// none was obtained.
    /// </summary>
    private static nint GetPreparsedData(nint deviceHandle)
    {
        uint dataSize = 0;

        // Get preparsed data size
        Native.RawInputInterop.GetRawInputDeviceInfoW(
            deviceHandle,
            Native.RawInputInterop.RIDI_PREPARSEDDATA,
            nint.Zero,
            ref dataSize);

        if (dataSize == 0)
            return nint.Zero;

        // Allocate and get preparsed data
        var dataPtr = Marshal.AllocHGlobal((int)dataSize);

        var result = Native.RawInputInterop.GetRawInputDeviceInfoW(
            deviceHandle,
            Native.RawInputInterop.RIDI_PREPARSEDDATA,
            dataPtr,
            ref dataSize);

        if (result == uint.MaxValue)
        {
            Marshal.FreeHGlobal(dataPtr);
            return nint.Zero;
        }

        return dataPtr;
    }

    /// <summary>
    /// Order: the HID product string first, then VID and PID cut out of the path, then null so
    /// callers use their own fallback.
    /// </summary>
    private static string? GetDeviceName(string devicePath)
    {
        // Try to get a human-readable name from the device path
        // First attempt: get product string from HID device
        var productName = GetHidProductString(devicePath);
        if (!string.IsNullOrEmpty(productName))
            return productName;

        // Fallback: parse VID/PID from path
        var vidIndex = devicePath.IndexOf("VID_", StringComparison.OrdinalIgnoreCase);
        var pidIndex = devicePath.IndexOf("PID_", StringComparison.OrdinalIgnoreCase);

        if (vidIndex >= 0 && pidIndex >= 0)
        {
            try
            {
                var vidEnd = devicePath.IndexOf('&', vidIndex);
                var pidEnd = devicePath.IndexOf('#', pidIndex);
                if (pidEnd < 0)
                    pidEnd = devicePath.IndexOf('&', pidIndex);

                var vid = devicePath.Substring(vidIndex + 4, vidEnd - vidIndex - 4);
                // When no terminator follows PID_, exactly four characters are taken after it.
                var pid = pidEnd > 0 ? devicePath.Substring(pidIndex + 4, pidEnd - pidIndex - 4) : devicePath.Substring(pidIndex + 4, 4);

                return $"HID Device {vid}:{pid}";
            }
            catch
            {
                // Ignore parsing errors
            }
        }

        return null;
    }

    private static string? GetHidProductString(string devicePath)
    {
        var invalidHandle = new nint(-1);
        // Only the read flag is named; the second call opens with zero access, which still lets
        // product string queries go through on devices that refuse read access.
        const uint genericRead = 0x80000000u;
        const uint fileShareRead = 0x00000001;
        const uint fileShareWrite = 0x00000002;
        const uint openExisting = 3;

        // Open device handle with read and write access
        var deviceHandle = Native.HidInterop.CreateFile(
            devicePath,
            genericRead | 0x40000000u,
            fileShareRead | fileShareWrite,
            nint.Zero,
            openExisting,
            0u,
            nint.Zero);

        if (deviceHandle == invalidHandle)
        {
            // Try without access rights
            deviceHandle = Native.HidInterop.CreateFile(
                devicePath,
                0u,
                fileShareRead | fileShareWrite,
                nint.Zero,
                openExisting,
                0u,
                nint.Zero);
        }

        if (deviceHandle == invalidHandle)
            return null;

        try
        {
            var buffer = new byte[512];

            if (Native.HidInterop.HidD_GetProductString(deviceHandle, buffer, (uint)buffer.Length))
            {
                // The buffer is decoded whole as UTF-16, so trailing null characters are trimmed
                // off the result.
                var productString = System.Text.Encoding.Unicode.GetString(buffer)
                    .TrimEnd('\0')
                    .Trim();

                return string.IsNullOrEmpty(productString) ? null : productString;
            }

            return null;
        }
        finally
        {
            Native.HidInterop.CloseHandle(deviceHandle);
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Set first so input and arrival callbacks already in flight return early.
        _disposed = true;
        _cts.Cancel();

        _window.RawInputReceived -= OnRawInputReceived;
        _window.DeviceChanged -= OnDeviceChanged;

        lock (_lock)
        {
            foreach (var device in _hidDevices.Values)
            {
                device.Dispose();
            }
            _hidDevices.Clear();

            foreach (var keyboard in _keyboardDevices.Values)
            {
                keyboard.Dispose();
            }
            _keyboardDevices.Clear();
        }

        // The window is disposed only after handlers are detached and devices released, so no
        // event reaches a cleared map.
        _window.Dispose();
        _cts.Dispose();
    }
}
