namespace KeyBindings.Commands.Dump;

using KeyBindings.RawInput;
using Spectre.Console;
using Spectre.Console.Cli;
using System.ComponentModel;

[Description("Dump raw HID capabilities and input reports")]
internal sealed class DumpCommand : Command<DumpCommand.Settings>
{
    /// <summary>
    /// Takes no options.
    /// </summary>
    public sealed class Settings : CommandSettings;

    public override int Execute(CommandContext context, Settings settings)
    {
        // Verbose makes the manager and its devices print what they register, the HID caps and
        // every report's bytes; that output is the dump.
        using var rawInputManager = new RawInputManager(true);
        AnsiConsole.MarkupLine("[grey]Dumping raw input, Ctrl+C to stop.[/]");

        CancelKey.Wait();
        return 0;
    }
}
