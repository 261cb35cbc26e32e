/*
 * Config entry for a device to skip; the relay matches only Name, ignoring case.
 */
namespace KeyBindings.Commands.Relay;

public class IgnoredDevice
{
    public string Id { get; set; } = default!;
    public string Name { get; set; } = default!;
    public string ProductId { get; set; } = default!;
}
