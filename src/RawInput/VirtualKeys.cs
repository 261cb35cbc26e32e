namespace KeyBindings.RawInput;

/// <summary>
/// Windows virtual-key codes and their readable names; the names are the text that
/// key_bindings.json matches, such as "Ctrl+Shift+A".
/// </summary>
public static class VirtualKeys
{
    public const int VK_SHIFT = 0x10;
    public const int VK_CONTROL = 0x11;
    public const int VK_MENU = 0x12;
    public const int VK_LSHIFT = 0xA0;
    public const int VK_RSHIFT = 0xA1;
    public const int VK_LCONTROL = 0xA2;
    public const int VK_RCONTROL = 0xA3;
    public const int VK_LMENU = 0xA4;
    public const int VK_RMENU = 0xA5;

    /// <summary>
    /// Names written as words rather than symbols, so they also print safely as Spectre markup.
    /// </summary>
    private static readonly Dictionary<int, string> Names = new()
    {
        [0x08] = "Backspace", [0x09] = "Tab", [0x0C] = "Clear", [0x0D] = "Enter",
        [VK_SHIFT] = "Shift", [VK_CONTROL] = "Ctrl", [VK_MENU] = "Alt", [0x13] = "Pause", [0x14] = "CapsLock",
        [0x1B] = "Escape", [0x20] = "Space", [0x21] = "PageUp", [0x22] = "PageDown", [0x23] = "End",
        [0x24] = "Home", [0x25] = "Left", [0x26] = "Up", [0x27] = "Right", [0x28] = "Down",
        [0x2C] = "PrintScreen", [0x2D] = "Insert", [0x2E] = "Delete",
        [0x5B] = "LWin", [0x5C] = "RWin", [0x5D] = "Apps", [0x5F] = "Sleep",
        [0x6A] = "NumMultiply", [0x6B] = "NumAdd", [0x6C] = "NumSeparator", [0x6D] = "NumSubtract",
        [0x6E] = "NumDecimal", [0x6F] = "NumDivide", [0x90] = "NumLock", [0x91] = "ScrollLock",
        [VK_LSHIFT] = "LShift", [VK_RSHIFT] = "RShift", [VK_LCONTROL] = "LCtrl", [VK_RCONTROL] = "RCtrl",
        [VK_LMENU] = "LAlt", [VK_RMENU] = "RAlt",
        [0xAD] = "VolumeMute", [0xAE] = "VolumeDown", [0xAF] = "VolumeUp", [0xB0] = "MediaNext",
        [0xB1] = "MediaPrevious", [0xB2] = "MediaStop", [0xB3] = "MediaPlayPause",
        [0xBA] = "Semicolon", [0xBB] = "Plus", [0xBC] = "Comma", [0xBD] = "Minus", [0xBE] = "Period",
        [0xBF] = "Slash", [0xC0] = "Backquote", [0xDB] = "OpenBracket", [0xDC] = "Backslash",
        [0xDD] = "CloseBracket", [0xDE] = "Quote", [0xE2] = "OemBackslash"
    };

    /// <summary>
    /// Shift, Ctrl and Alt, in their generic and left/right codes.
    /// </summary>
    public static bool IsModifierKey(int virtualKey)
    {
        return virtualKey is VK_SHIFT or VK_CONTROL or VK_MENU
            or VK_LSHIFT or VK_RSHIFT or VK_LCONTROL or VK_RCONTROL or VK_LMENU or VK_RMENU;
    }

    /// <summary>
    /// Letters and digits as themselves, F1 to F24, Num0 to Num9, the named keys above, and any
    /// other code as its hex value.
    /// </summary>
    public static string GetKeyName(int virtualKey)
    {
        return virtualKey switch
        {
            >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)virtualKey).ToString(),
            >= 0x60 and <= 0x69 => $"Num{virtualKey - 0x60}",
            >= 0x70 and <= 0x87 => $"F{virtualKey - 0x6F}",
            _ => Names.TryGetValue(virtualKey, out var name) ? name : $"0x{virtualKey:X2}"
        };
    }
}
