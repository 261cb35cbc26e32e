namespace KeyBindings.Commands.Keyboard;

using KeyBindings.RawInput;
using Spectre.Console;
using Spectre.Console.Cli;
using System.ComponentModel;

[Description("Show live keyboard input with its modifier combination")]
internal sealed class KeyboardCommand : Command<KeyboardCommand.Settings>
{
    /// <summary>
    /// Takes no options.
    /// </summary>
    public sealed class Settings : CommandSettings;

    public override int Execute(CommandContext context, Settings settings)
    {
        using var rawInputManager = new RawInputManager(false);
        AnsiConsole.MarkupLine("[grey]Press keys to see them, Ctrl+C to stop.[/]");

        rawInputManager.KeyboardKeyChanged += (_, e) =>
        {
            var keyName = VirtualKeys.GetKeyName(e.KeyCode);
            // Releases are printed before the modifier check, so releasing a lone modifier still
            // shows (for example "LCtrl").
            if (!e.IsPressed)
            {
                AnsiConsole.MarkupLine($"Key [yellow]released[/]: {keyName} (Code: [blue]{e.KeyCode}[/])");
                return;
            }

            // As in relay: a modifier alone prints nothing, and the others carry the combination in
            // the order Ctrl, Alt, Shift that key_bindings.json matches.
            if (VirtualKeys.IsModifierKey(e.KeyCode))
                return;

            // Modifier state is read from the manager when the event fires, and the left and right
            // keys count alike.
            var ctrl = rawInputManager.IsKeyPressed(VirtualKeys.VK_LCONTROL) || rawInputManager.IsKeyPressed(VirtualKeys.VK_RCONTROL);
            var alt = rawInputManager.IsKeyPressed(VirtualKeys.VK_LMENU) || rawInputManager.IsKeyPressed(VirtualKeys.VK_RMENU);
            var shift = rawInputManager.IsKeyPressed(VirtualKeys.VK_LSHIFT) || rawInputManager.IsKeyPressed(VirtualKeys.VK_RSHIFT);
            var combinedText = (ctrl ? "Ctrl+" : "") + (alt ? "Alt+" : "") + (shift ? "Shift+" : "") + keyName;

            // With no modifier held the text equals the key name, so it is printed as a plain key
            // rather than a combo.
            AnsiConsole.MarkupLine(combinedText == keyName
                ? $"Key [springgreen1]pressed[/]: {combinedText} (Code: [blue]{e.KeyCode}[/])"
                : $"Key combo [springgreen1]pressed[/]: {combinedText} (Code: [blue]{e.KeyCode}[/])");
        };

        CancelKey.Wait();
        return 0;
    }
}
