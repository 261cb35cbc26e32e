/*
 * Carries a newly read or default Config to ConfigChanged subscribers.
 */
namespace KeyBindings.Commands.Relay;

public class ConfigChangedEventArgs(Config config) : EventArgs
{
    public Config Config { get; private set; } = config;
}
