namespace KeyBindings.Commands;

/// <summary>
/// Lets the live commands run until Ctrl+C and then return normally.
/// </summary>
internal static class CancelKey
{
    /// <summary>
    /// Blocks until Ctrl+C; cancelling the key press keeps the process alive so the caller can
    /// dispose its RawInputManager and return 0.
    /// </summary>
    public static void Wait()
    {
        using var pressed = new ManualResetEventSlim();
        ConsoleCancelEventHandler handler = (_, e) =>
        {
            e.Cancel = true;
            pressed.Set();
        };

        Console.CancelKeyPress += handler;
        pressed.Wait();
        Console.CancelKeyPress -= handler;
    }
}
