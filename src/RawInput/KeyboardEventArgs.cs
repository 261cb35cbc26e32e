namespace KeyBindings.RawInput;

/// <summary>
/// KeyCode is the virtual key code; IsExtended marks extended scan codes.
/// </summary>
public sealed class KeyboardEventArgs : EventArgs
{
    public required int KeyCode { get; init; }
    public required bool IsPressed { get; init; }
    public required bool IsExtended { get; init; }
}
