namespace KeyBindings.RawInput.Devices;

/// <summary>
/// A device that the manager routes Raw Input reports to by its handle.
/// </summary>
internal interface IRawInputDevice : IDisposable
{
    Guid DeviceId { get; }
    nint DeviceHandle { get; }
    string Name { get; }
    string DevicePath { get; }

    /// <summary>
    /// Takes the RAWINPUT payload that follows the header.
    /// </summary>
    void ProcessInput(nint dataPtr, uint dataLength);
}
