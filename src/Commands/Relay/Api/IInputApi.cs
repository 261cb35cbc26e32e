namespace KeyBindings.Commands.Relay.Api;

using RestEase;

/// <summary>
/// The overlay's HTTP endpoints; each call POSTs its argument as a JSON body.
/// </summary>
public interface IInputApi
{
    [Post("devices")]
    Task Devices([Body] Device[] devices);

    [Post("input")]
    Task Input([Body] ButtonEvent buttonEvent);

    [Post("pov")]
    Task Pov([Body] PovEvent povEvent);

    [Post("keyboard")]
    Task Keyboard([Body] KeyboardEvent keyboardEvent);
}
