using KeyBindings;
using KeyBindings.Commands.Dump;
using KeyBindings.Commands.Joystick;
using KeyBindings.Commands.Keyboard;
using KeyBindings.Commands.List;
using KeyBindings.Commands.Relay;
using Spectre.Console;
using Spectre.Console.Cli;

class Program
{
    /// <summary>
    /// Registers the five subcommands by name; the process exit code is whatever the chosen command
    /// returns through app.Run.
    /// </summary>
    static int Main(string[] args)
    {
        var app = new CommandApp();
        app.Configure(config =>
        {
            config.SetApplicationName("KeyBindings.exe");

            config.AddCommand<ListCommand>("list");
            config.AddCommand<JoystickCommand>("joystick");
            config.AddCommand<RelayCommand>("relay");
            config.AddCommand<DumpCommand>("dump");
            config.AddCommand<KeyboardCommand>("keyboard");
        });

        return app.Run(args);
    }
}
