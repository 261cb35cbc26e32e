/*
 * Lists the HID devices reported by a raw input manager as a table, showing monitored devices in
 * green and the rest in grey, then prints totals. Devices are enumerated inside a status spinner.
 * The manager is disposed as soon as the spinner callback ends, so the table is built only from
 * the list captured in a local. The command returns 1 when no device is found and 0 otherwise.
 */
namespace KeyBindings.Commands.List;

using KeyBindings.RawInput;
using Spectre.Console;
using Spectre.Console.Cli;
using System.ComponentModel;

[Description("Show devices belvoza will receive events from")]
internal sealed class ListCommand : Command<ListCommand.Settings>
{
    public sealed class Settings : CommandSettings;

    public override int Execute(CommandContext context, Settings settings)
    {
        // Starts empty so the variable is definitely assigned; the spinner callback replaces it
        // with the enumerated list.
        IReadOnlyList<RawInputDeviceInfo> devices = Array.Empty<RawInputDeviceInfo>();
        
        AnsiConsole.Status().Start("Checking devices...", ctx =>
        {
            // RelayCommand passes its Verbose setting to this same constructor argument; here it
            // is always false.
            using var rawInputManager = new RawInputManager(false);
            devices = rawInputManager.GetAllHidDevices();
            // The value only satisfies the generic Start overload and is discarded.
            return 0;
        });

        // Exit code 1 reports that nothing was found, and no table is printed.
        if (devices.Count == 0)
        {
            AnsiConsole.WriteLine("No HID devices detected.");
            return 1;
        }

        var table = new Table()
            .AddColumns(
                new TableColumn("#"),
                new TableColumn("Name"),
                new TableColumn("Product ID"),
                new TableColumn("Usage Page"),
                new TableColumn("Usage"),
                new TableColumn("Buttons"),
                new TableColumn("POVs"),
                new TableColumn("Monitored")
            );

        // The row number is the position in the returned list, not a device identifier.
        var index = 0;
        foreach (var device in devices)
        {
            var color = device.IsMonitored ? "springgreen1" : "grey";
            // Device strings are escaped because square brackets in a name would otherwise be
            // parsed as markup. Numeric counts need no escaping, and the last column uses its own
            // fixed colours.
            table.AddRow(
                $"[{color}]{index}[/]",
                $"[{color}]{Markup.Escape(device.Name)}[/]",
                $"[{color}]{Markup.Escape(device.ProductId)}[/]",
                $"[{color}]{Markup.Escape(device.UsagePage)}[/]",
                $"[{color}]{Markup.Escape(device.Usage)}[/]",
                $"[{color}]{device.ButtonCount}[/]",
                $"[{color}]{device.PovCount}[/]",
                device.IsMonitored ? "[springgreen1]Yes[/]" : "[grey]No[/]"
            );
            index++;
        }

        AnsiConsole.Write(table);
        AnsiConsole.WriteLine();
        
        // The summary counts the same list the table was built from.
        var monitoredCount = devices.Count(s => s.IsMonitored);
        AnsiConsole.MarkupLine($"[springgreen1]Found {devices.Count} HID device(s), {monitoredCount} monitored[/]");

        return 0;
    }
}
