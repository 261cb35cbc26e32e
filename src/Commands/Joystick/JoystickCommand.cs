namespace KeyBindings.Commands.Joystick;

using KeyBindings.RawInput;
using Spectre.Console;
using Spectre.Console.Cli;
using System.ComponentModel;

[Description("Show live button and hat input from game controllers")]
internal sealed class JoystickCommand : Command<JoystickCommand.Settings>
{
    /// <summary>
    /// Takes no options.
    /// </summary>
    public sealed class Settings : CommandSettings;

    public override int Execute(CommandContext context, Settings settings)
    {
        // Disposed only after the wait below returns, so events keep arriving until Ctrl+C.
        using var rawInputManager = new RawInputManager(false);

        var devices = rawInputManager.GetDevices();
        AnsiConsole.MarkupLine(devices.Count > 0
            ? $"[springgreen1]Found {devices.Count} game controller(s)[/]"
            : "[yellow]No game controllers found.[/]");
        AnsiConsole.MarkupLine("[grey]Press Ctrl+C to stop.[/]");

        // Handlers are attached after the count line is printed, so that line comes before any
        // input line.
        rawInputManager.ButtonChanged += (_, e) =>
        {
            var status = e.IsPressed ? "[springgreen1]pressed[/]" : "[yellow]released[/]";
            // Device names are escaped because a bracket in a name would otherwise be read as
            // Spectre markup.
            AnsiConsole.MarkupLine($"{Markup.Escape(e.DeviceName)} - Button {e.ButtonIndex} {status}");
        };
        rawInputManager.PovChanged += (_, e) =>
        {
            // -1 is the centred hat.
            var value = e.Value == -1 ? "Centered" : $"{e.Value}";
            AnsiConsole.MarkupLine($"[blue]{Markup.Escape(e.DeviceName)} - POV {e.PovIndex} changed to {value}[/]");
        };

        CancelKey.Wait();
        return 0;
    }
}
