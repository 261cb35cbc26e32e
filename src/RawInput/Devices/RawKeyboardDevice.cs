using System;
using System.Runtime.InteropServices;
using KeyBindings.RawInput.Native;

namespace KeyBindings.RawInput.Devices;

/// <summary>
/// Event args for raw key input events.
/// </summary>
internal sealed class RawKeyEventArgs : EventArgs
{
    public required Guid DeviceId { get; init; }
    public required int VirtualKey { get; init; }
    public required bool IsPressed { get; init; }
    public required bool IsExtended { get; init; }
    public required ushort ScanCode { get; init; }
}

/// <summary>
/// Represents a raw keyboard device.
/// </summary>
internal sealed class RawKeyboardDevice : IRawInputDevice
{
    /// <summary>
    /// Indexed by virtual-key code 0 to 255; generic Shift, Ctrl and Alt are stored under their
    /// left or right codes, never under 0x10 to 0x12.
    /// </summary>
    private readonly bool[] _keyState = new bool[256];
    private bool _disposed;

    public Guid DeviceId { get; }
    public nint DeviceHandle { get; }
    public string Name { get; }
    public string DevicePath { get; }

    public event EventHandler<RawKeyEventArgs>? KeyChanged;

    public RawKeyboardDevice(nint deviceHandle, string devicePath, string name)
    {
        DeviceHandle = deviceHandle;
        DevicePath = devicePath;
        Name = name;
        DeviceId = DeviceIdGenerator.GenerateDeviceId(devicePath);
    }

    public void ProcessInput(nint dataPtr, uint dataLength)
    {
        if (_disposed)
            return;

        var rawKeyboard = Marshal.PtrToStructure<RAWKEYBOARD>(dataPtr);
        int vKey = rawKeyboard.VKey;

        // Skip if out of range
        if (vKey >= 256)
            return;

        // Flags: bit 0 = Break (released), bit 1 = E0 prefix (extended)
        // Normalize to simpler bool
        bool isPressed = (rawKeyboard.Flags & 0x0001) == 0;
        bool isExtended = (rawKeyboard.Flags & 0x0002) != 0;

        // Map generic modifier keys to their left/right VK_ counterparts
        if (vKey == VirtualKeys.VK_SHIFT)
        {
            // Use MakeCode to differentiate: 54 = Right Shift, 42 = Left Shift
            if (rawKeyboard.MakeCode == 54)
                vKey = VirtualKeys.VK_RSHIFT;
            else
                vKey = VirtualKeys.VK_LSHIFT;
        }
        else if (vKey == VirtualKeys.VK_CONTROL)
        {
            // Extended flag indicates right control
            vKey = isExtended ? VirtualKeys.VK_RCONTROL : VirtualKeys.VK_LCONTROL;
        }
        else if (vKey == VirtualKeys.VK_MENU)
        {
            // Extended flag indicates right alt/altgr
            vKey = isExtended ? VirtualKeys.VK_RMENU : VirtualKeys.VK_LMENU;
        }

        // Skip if state unchanged
        if (_keyState[vKey] == isPressed)
            return;

        _keyState[vKey] = isPressed;

        KeyChanged?.Invoke(this, new RawKeyEventArgs
        {
            DeviceId = DeviceId,
            VirtualKey = vKey,
            IsPressed = isPressed,
            IsExtended = isExtended,
            ScanCode = rawKeyboard.MakeCode
        });
    }

    /// <summary>
    /// Gets whether a key is currently pressed.
    /// </summary>
    public bool IsKeyPressed(int vKey)
    {
        // Out-of-range codes report not pressed instead of throwing.
        if (vKey < 0 || vKey >= 256)
            return false;

        return _keyState[vKey];
    }

    public void Dispose()
    {
        _disposed = true;
    }
}
