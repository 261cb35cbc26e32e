/*
 * Turns raw-input HID reports from one joystick or gamepad into button press/release and hat
 * change events. ProcessInput reads the RAWHID header, walks each packed report after it, takes
 * the leading report ID when the device numbers its reports, and hands the bytes to
 * HidReportParser. The parsed state is compared against the buttons and hat values remembered from
 * the previous report, and only differences raise ButtonChanged or PovChanged. The preparsed data
 * pointer is owned here and released by Dispose or, failing that, by the finalizer; after Dispose,
 * input is ignored.
 */
using System.Runtime.InteropServices;
using KeyBindings.RawInput.Hid;
using KeyBindings.RawInput.Native;

namespace KeyBindings.RawInput.Devices;

/// <summary>
/// Event args for a button press or release; ButtonIndex counts from 0.
/// </summary>
internal sealed class RawButtonEventArgs : EventArgs
{
    public required Guid DeviceId { get; init; }
    public required string DeviceName { get; init; }
    public required int ButtonIndex { get; init; }
    public required bool IsPressed { get; init; }
}

/// <summary>
/// Event args for a hat change; Value -1 is centred.
/// </summary>
internal sealed class RawPovEventArgs : EventArgs
{
    public required Guid DeviceId { get; init; }
    public required string DeviceName { get; init; }
    public required int PovIndex { get; init; }
    public required int Value { get; init; }
}

/// <summary>
/// Represents a raw HID device (joystick, gamepad, etc.).
/// </summary>
internal sealed class RawHidDevice : IRawInputDevice
{
    /// <summary>
    /// The parser holds this same pointer, so it is no longer valid once Dispose or the finalizer
    /// has freed it.
    /// </summary>
    private readonly nint _preparsedData;
    private readonly HidDeviceCapabilities _capabilities;
    private readonly HidReportParser _reportParser;
    private readonly bool _verbose;

    /// <summary>
    /// Once set, ProcessInput returns immediately and a repeated Dispose does not free the
    /// preparsed data again.
    /// </summary>
    private bool _disposed;

    public Guid DeviceId { get; }
    public nint DeviceHandle { get; }
    public string Name { get; }
    public string DevicePath { get; }

    /// <summary>
    /// Gets the HID vendor ID.
    /// </summary>
    public ushort VendorId { get; }

    /// <summary>
    /// Gets the HID product ID.
    /// </summary>
    public ushort ProductId { get; }

    /// <summary>
    /// Gets the number of buttons on this device.
    /// </summary>
    public int ButtonCount => _capabilities.ButtonCount;

    /// <summary>
    /// Gets the number of POV hats on this device.
    /// </summary>
    public int PovCount => _capabilities.PovCount;

    public event EventHandler<RawButtonEventArgs>? ButtonChanged;
    public event EventHandler<RawPovEventArgs>? PovChanged;

    /// <summary>
    /// Starts empty, so any button already held when the first report arrives raises a press event.
    /// After each report it is replaced with a copy rather than updated in place.
    /// </summary>
    private HashSet<int> _previousButtons = new();
    /// <summary>
    /// Last known value per hat index, used to raise PovChanged only when a hat's value differs
    /// from the one stored here.
    /// </summary>
    private readonly Dictionary<int, int> _previousPovs = new();

    public RawHidDevice(
        nint deviceHandle,
        string devicePath,
        string name,
        nint preparsedData,
        HidDeviceCapabilities capabilities,
        ushort vendorId,
        ushort productId,
        bool verbose = false)
    {
        DeviceHandle = deviceHandle;
        DevicePath = devicePath;
        Name = name;
        DeviceId = DeviceIdGenerator.GenerateDeviceId(devicePath);
        VendorId = vendorId;
        ProductId = productId;
        _verbose = verbose;

        _preparsedData = preparsedData;
        _capabilities = capabilities;
        _reportParser = new HidReportParser(preparsedData, capabilities, verbose);

        // Initialize POV state to "not pressed"
        foreach (var pov in capabilities.Povs)
        {
            // Seeding with -1 means a hat that is centred in the first report raises no event,
            // while one already pushed does.
            _previousPovs[pov.Index] = -1;
        }

        if (verbose)
        {
            Console.WriteLine($"[HID] Device '{name}' UsesReportIds={_capabilities.UsesReportIds}, InputReportByteLength={_capabilities.InputReportByteLength}");
            Console.WriteLine($"[HID]   Buttons: {_capabilities.ButtonCount}, Capabilities: {_capabilities.Buttons.Count}");
            foreach (var btn in _capabilities.Buttons)
            {
                Console.WriteLine($"[HID]   - Button cap: UsagePage=0x{btn.UsagePage:X2}, ReportId={btn.ReportId}, Range={btn.UsageMin}-{btn.UsageMax}");
            }
            foreach (var pov in _capabilities.Povs)
            {
                Console.WriteLine($"[HID]   - POV cap: Index={pov.Index}, ReportId={pov.ReportId}, LogicalMin={pov.LogicalMin}, LogicalMax={pov.LogicalMax}");
            }
        }
    }

    public void ProcessInput(nint dataPtr, uint dataLength)
    {
        if (_disposed)
            return;

        var rawHid = Marshal.PtrToStructure<RAWHID>(dataPtr);
        // An empty header means there is no report to parse, so nothing is raised and the stored
        // state is untouched.
        if (rawHid.Count == 0 || rawHid.SizeHid == 0)
            return;

        int headerSize = Marshal.SizeOf<RAWHID>();
        // The report bytes start directly after the RAWHID header in the same buffer.
        nint reportPtr = dataPtr + headerSize;

        if (_verbose)
        {
            Console.WriteLine($"[HID] Report received: Count={rawHid.Count}, SizeHid={rawHid.SizeHid}");
            var rawBytes = new byte[rawHid.SizeHid];
            Marshal.Copy(reportPtr, rawBytes, 0, (int)rawHid.SizeHid);
            Console.WriteLine($"[HID]   Raw bytes: {BitConverter.ToString(rawBytes)}");
        }

        // Process each report in the array
        for (uint i = 0; i < rawHid.Count; i++)
        {
            // Reports are packed back to back, each SizeHid bytes long. With Count=2 and
            // SizeHid=8, they start at reportPtr+0 and reportPtr+8.
            nint currentReport = reportPtr + (int)(i * rawHid.SizeHid);

            // Resolve the report ID if this device numbers its input reports.
            // When SizeHid bytes are copied via the RAWINPUT HID buffer, the first byte contains the RID.
            byte? resolvedReportId = null;
            // When the device does not number its reports, the parser receives null instead of
            // reading the first byte as an ID.
            if (_capabilities.UsesReportIds && rawHid.SizeHid > 0)
            {
                resolvedReportId = Marshal.ReadByte(currentReport);
                if (_verbose)
                {
                    Console.WriteLine($"[HID]   Report ID from data: {resolvedReportId}");
                }
            }

            // Parse button and POV data using HID API
            var state = _reportParser.Parse(currentReport, rawHid.SizeHid, resolvedReportId);

            // A null result leaves the remembered buttons and hats unchanged, so the next report
            // is compared against the last successful one.
            if (state != null)
            {
                ProcessState(state);
            }
        }
    }

    private void ProcessState(HidReportState state)
    {
        // Button events for a report are raised before its hat events.
        ProcessButtonChanges(state.PressedButtons);
        ProcessPovChanges(state.PovValues);
    }

    /// <summary>
    /// With a previous set of {0,3} and a current set of {3,5}, this raises a press for 5 and a
    /// release for 0, then stores {3,5}.
    /// </summary>
    private void ProcessButtonChanges(HashSet<int> currentPressed)
    {
        // Check for newly pressed
        foreach (int button in currentPressed)
        {
            if (!_previousButtons.Contains(button))
            {
                ButtonChanged?.Invoke(this, new RawButtonEventArgs
                {
                    DeviceId = DeviceId,
                    DeviceName = Name,
                    ButtonIndex = button,
                    IsPressed = true
                });
            }
        }

        // Check for newly released
        foreach (int button in _previousButtons)
        {
            // This loop reads the old set safely because _previousButtons is not reassigned until
            // after both loops finish.
            if (!currentPressed.Contains(button))
            {
                ButtonChanged?.Invoke(this, new RawButtonEventArgs
                {
                    DeviceId = DeviceId,
                    DeviceName = Name,
                    ButtonIndex = button,
                    IsPressed = false
                });
            }
        }

        // Copying keeps the stored state independent of the set object the parser returned.
        _previousButtons = new HashSet<int>(currentPressed);
    }

    private void ProcessPovChanges(Dictionary<int, int> currentPovs)
    {
        foreach (var (index, value) in currentPovs)
        {
            // Hats absent from this report keep their stored value and raise nothing. A hat index
            // not seen at construction is treated as changed.
            if (!_previousPovs.TryGetValue(index, out int previousValue) || previousValue != value)
            {
                // The stored value is updated before the event fires. For example, a stored -1 and
                // a new value of 2 raises PovChanged with Value=2.
                _previousPovs[index] = value;

                PovChanged?.Invoke(this, new RawPovEventArgs
                {
                    DeviceId = DeviceId,
                    DeviceName = Name,
                    PovIndex = index,
                    Value = value
                });
            }
        }
    }

    ~RawHidDevice()
    {
        // This frees the native buffer only when Dispose was never called, because Dispose
        // suppresses finalization.
        if (_preparsedData != nint.Zero)
        {
            Marshal.FreeHGlobal(_preparsedData);
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        if (_preparsedData != nint.Zero)
        {
            Marshal.FreeHGlobal(_preparsedData);
        }

        // This stops the finalizer from freeing the same buffer a second time.
        GC.SuppressFinalize(this);
    }
}
