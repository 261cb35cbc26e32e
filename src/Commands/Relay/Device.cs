/*
 * Device description that the relay posts to the devices endpoint, built from raw input device
 * info.
 */
namespace KeyBindings.Commands.Relay;

public class Device
{
    public string Id { get; set; } = default!;
    public string Name { get; set; } = default!;
    public int Buttons { get; set; }
    public int Povs { get; set; }
    public int Axes { get; set; }
    public string ProductId { get; set; } = default!;
    public string UsagePage { get; set; } = default!;
}
