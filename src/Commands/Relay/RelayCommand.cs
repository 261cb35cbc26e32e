/*
 * Relays raw input events from game controllers and the keyboard to an HTTP API on localhost.
 * Execute hooks Ctrl+C, then runs setup in order: it loads and watches the bindings file, builds
 * the REST client, starts raw input and posts the device list. It then blocks in a loop that only
 * watches the parent process. Raw input events arrive on callbacks, which drop ignored devices and
 * post only events that match a binding unless BindMode is on. The config reference is swapped by
 * the watcher and read by the callbacks. CleanupResources tears everything down in finally.
 */
namespace KeyBindings.Commands.Relay;

using Api;
using KeyBindings.RawInput;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RestEase;
using Spectre.Console;
using Spectre.Console.Cli;
using System.ComponentModel;
using System.Diagnostics;

[Description("Send input events to Belvoza")]
internal sealed class RelayCommand : Command<RelayCommand.Settings>
{
    /// <summary>
    /// Cancelled by Ctrl+C, by the parent process exiting, or by cleanup; cancellation ends the
    /// main loop.
    /// </summary>
    private readonly CancellationTokenSource cts = new();
    /// <summary>
    /// Replaced as a whole on every reload from the watcher's pool thread; volatile so callbacks
    /// read the newest reference. A default Config keeps the handlers working when no file is
    /// loaded.
    /// </summary>
    private volatile Config config = new();
    private RawInputManager? rawInputManager;
    private IInputApi? api;
    private HttpClient? httpClient;
    /// <summary>
    /// MinValue makes the first parent check run immediately.
    /// </summary>
    private DateTime lastParentCheck = DateTime.MinValue;
    private Settings? settings;
    private ConfigWatch? configWatch;
    private ConsoleCancelEventHandler? cancelHandler;

    public sealed class Settings : CommandSettings
    {
        [CommandOption("--port")]
        [DefaultValue(4444)]
        public int Port { get; init; }

        [CommandOption("--parent-pid")]
        public int ParentPid { get; init; }

        [CommandOption("--verbose")]
        public bool Verbose { get; init; }

        [CommandOption("--interval")]
        [DefaultValue(50)]
        [Description("Parent check interval in ms (input is event-driven)")]
        public int Interval { get; init; }

        [CommandOption("--config")]
        [Description("Path to Belvoza's key_bindings.json")]
        public string? Config { get; init; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        this.settings = settings;

        cancelHandler = (_, e) =>
        {
            // Cancelling the key press keeps the process alive, so the loop can exit and the
            // finally cleanup can run.
            e.Cancel = true;
            cts.Cancel();
        };
        Console.CancelKeyPress += cancelHandler;

        try
        {
            InitializeAndRun();
        }
        catch (Exception ex)
        {
            // An error whose inner exception is a TaskCanceledException counts as shutdown and is
            // not shown. Errors with no inner exception are shown.
            if(ex.InnerException?.GetType() != typeof(TaskCanceledException))
            {
                AnsiConsole.MarkupLine($"[red]Error during execution: {ex.Message}[/]");
                AnsiConsole.WriteException(ex);
            }
        }
        finally
        {
            CleanupResources();
        }
        
        // Returns 0 even after an error.
        return 0;
    }

    private void InitializeAndRun()
    {
        // The config is loaded first so that SendDevices can filter out IgnoredDevices.
        InitializeConfigWatch();

        // Camel-case names serialize DeviceId as deviceId.
        var jsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        // --verbose hands the client the LoggingHandler, which prints each request and response.
        httpClient = settings!.Verbose ? new HttpClient(new LoggingHandler()) : new HttpClient();
        httpClient.BaseAddress = new Uri($"http://localhost:{settings.Port}");

        // RestEase generates the IInputApi implementation on top of the shared client.
        api = new RestClient(httpClient) { JsonSerializerSettings = jsonSettings }.For<IInputApi>();

        // Raw input must exist before SendDevices, which returns early while rawInputManager is
        // null.
        InitializeRawInput();
        
        SendDevices();
        
        // Blocks this thread until cancellation; input is handled in the event callbacks
        // meanwhile.
        RunMainLoop();
    }

    private void InitializeRawInput()
    {
        AnsiConsole.Status().Start("Initializing Raw Input...", ctx =>
        {
            rawInputManager = new RawInputManager(settings!.Verbose);

            rawInputManager.ButtonChanged += OnButtonChanged;
            rawInputManager.PovChanged += OnPovChanged;
            rawInputManager.KeyboardKeyChanged += OnKeyboardKeyChanged;
            rawInputManager.DevicesChanged += OnDevicesChanged;

            // This list only drives the console message; SendDevices queries the devices again.
            var devices = rawInputManager.GetDevices();
            if (devices.Count > 0)
            {
                AnsiConsole.MarkupLine($"[springgreen1]Found {devices.Count} device(s)[/]");
            }
            else
            {
                AnsiConsole.MarkupLine("[yellow]No game control devices found.[/]");
            }
        });
    }

    private void InitializeConfigWatch()
    {
        var configPath = settings!.Config;

        if (string.IsNullOrWhiteSpace(configPath))
        {
            configPath = Path.Combine(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "BelvozaApps"),
                "key_bindings.json"
            );

            AnsiConsole.MarkupLine($"[grey]no --config passed, assuming config path[/] [white]{Markup.Escape(configPath)}[/]");

            // Only the default path is checked. If it is missing, no watcher is created and config
            // stays default for the whole run, whereas a missing explicit --config path is still
            // watched.
            if (!File.Exists(configPath))
            {
                AnsiConsole.WriteLine("config file doesn't exist.");
                return;
            }
        }

        AnsiConsole.MarkupLine($"[grey]watching config file[/] [white]{Markup.Escape(configPath)}[/]");
        configWatch = new ConfigWatch(configPath);

        // Subscribed before the initial read, so that read updates config too.
        configWatch.ConfigChanged += (_, args) =>
        {
            config = args.Config;
            AnsiConsole.MarkupLine(
                $"key bindings updated; joystick bindings: [cyan]{config.Joystick.Count}[/], keyboard bindings: [cyan]{config.Keyboard.Count}[/], binding mode: [blue]{config.BindMode}[/]");
        };
        // The first read runs synchronously on this thread; later reloads arrive through the
        // debounce.
        configWatch.ReadAndProcessConfig(); // load initial config
    }

    private void SendDevices()
    {
        if (api == null || rawInputManager == null) return;

        var devices = rawInputManager.GetDevices();

        // Names are compared lowercased, so an ignored "My Pad" drops a device named "MY PAD".
        // Blank names are skipped, and ids are not compared.
        if (config.IgnoredDevices.Count > 0)
        {
            var ignoredNames = config.IgnoredDevices
                .Where(s => !string.IsNullOrWhiteSpace(s.Name))
                .Select(s => s.Name.ToLowerInvariant())
                .ToList();
            
            devices = devices
                .Where(p => !ignoredNames.Contains(p.Name.ToLowerInvariant()))
                .ToList();
        }

        var deviceDtos = devices
            .Select(s => new Device
            {
                Id = s.Id, 
                Buttons = s.ButtonCount, 
                Povs = s.PovCount, 
                Axes = s.AxisCount, 
                Name = s.Name,
                ProductId = s.ProductId,
                UsagePage = s.UsagePage
            })
            .ToArray();

        try
        {
            // Blocks until the post completes. A failure is printed only in verbose mode, and the
            // relay keeps running.
            api.Devices(deviceDtos).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            if (settings!.Verbose)
            {
                AnsiConsole.MarkupLine($"[red]Failed to send devices: {ex.Message}[/]");
            }
        }
    }

    private void RunMainLoop()
    {
        // The loop does no input work; it only sleeps and watches the parent process.
        while (!cts.IsCancellationRequested)
        {
            if (!IsParentProcessRunning())
            {
                AnsiConsole.MarkupLine("Parent process terminated. Exiting...");
                cts.Cancel();
                break;
            }

            try
            {
                // Wait() wraps a cancellation in AggregateException, which the filtered catch
                // below handles.
                Task.Delay(settings!.Interval, cts.Token).Wait();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
            {
                break;
            }
        }
    }

    private bool IsParentProcessRunning()
    {
        // Without a parent pid, the parent always counts as running.
        if (settings!.ParentPid == 0) return true;
        
        // Check the parent process at most every 5s
        var now = DateTime.UtcNow;
        // With the default Interval of 50 ms, about 100 iterations return here between real
        // checks.
        if ((now - lastParentCheck).TotalSeconds < 5) return true;
        lastParentCheck = now;

        try
        {
            // An id with no running process throws, and the catch turns that into false, which
            // ends the loop.
            using var parentProcess = Process.GetProcessById(settings.ParentPid);
            return !parentProcess.HasExited;
        }
        catch
        {
            return false;
        }
    }

    private void OnButtonChanged(object? sender, ButtonEventArgs e)
    {
        // Ignored devices are dropped before anything is logged.
        if (IsDeviceIgnored(e.DeviceName))
        {
            return;
        }
   
        if (settings!.Verbose)
        {
            string status = e.IsPressed ? "[springgreen1]pressed[/]" : "[yellow]released[/]";
            AnsiConsole.MarkupLine($"{Markup.Escape(e.DeviceName)} - Button {e.ButtonIndex} {status} [grey]({e.DeviceId})[/]");
        }

        // Without a matching binding, and with BindMode off, the event is only logged.
        if (!CheckButtonBinding(e.ButtonIndex, e.DeviceId, ButtonType.Button))
        {
            return;
        }

        try
        {
            // The callback blocks until the API answers.
            api!.Input(new ButtonEvent() { Index = e.ButtonIndex, DeviceId = e.DeviceId, Pressed = e.IsPressed }).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            if (settings.Verbose)
            {
                AnsiConsole.MarkupLine($"[red]API error: {ex.Message}[/]");
            }
        }
    }

    private void OnPovChanged(object? sender, PovEventArgs e)
    {
        if (IsDeviceIgnored(e.DeviceName))
        {
            return;
        }
   
        if (settings!.Verbose)
        {
            string value = e.Value == -1 ? "Centered" : $"{e.Value}";
            AnsiConsole.MarkupLine($"[blue]{Markup.Escape(e.DeviceName)} ({e.DeviceId}) - POV {e.PovIndex} changed to {value}[/]");
        }

        // POV bindings are matched on the POV index and ButtonType.Pov, not on the hat value.
        if (!CheckButtonBinding(e.PovIndex, e.DeviceId, ButtonType.Pov))
        {
            return;
        }

        try
        {
            api!.Pov(new PovEvent() { Index = e.PovIndex, Value = e.Value, DeviceId = e.DeviceId }).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            if (settings.Verbose)
            {
                AnsiConsole.MarkupLine($"[red]API error: {ex.Message}[/]");
            }
        }
    }

    private void OnKeyboardKeyChanged(object? sender, KeyboardEventArgs e)
    {
        // Releases are only logged, never sent.
        if (!e.IsPressed)
        {
            if (settings!.Verbose)
            {
                var keyName = VirtualKeys.GetKeyName(e.KeyCode);
                AnsiConsole.MarkupLine($"Key [yellow]released[/]: {keyName} (Code: [blue]{e.KeyCode}[/])");
            }
            return;
        }

        bool isCtrlPressed = rawInputManager!.IsKeyPressed(VirtualKeys.VK_LCONTROL) || rawInputManager.IsKeyPressed(VirtualKeys.VK_RCONTROL);
        bool isAltPressed = rawInputManager.IsKeyPressed(VirtualKeys.VK_LMENU) || rawInputManager.IsKeyPressed(VirtualKeys.VK_RMENU);
        bool isShiftPressed = rawInputManager.IsKeyPressed(VirtualKeys.VK_LSHIFT) || rawInputManager.IsKeyPressed(VirtualKeys.VK_RSHIFT);

        // A modifier press on its own is never sent; modifiers only act as prefixes of another
        // key.
        if (VirtualKeys.IsModifierKey(e.KeyCode))
        {
            return;
        }

        var keyText = VirtualKeys.GetKeyName(e.KeyCode);
        var modifiers = string.Empty;

        // The prefix order is fixed as Ctrl, Alt, Shift. A key pressed with Shift and Ctrl gives
        // "Ctrl+Shift+" plus the key name, and a binding's Text must equal that exactly.
        if (isCtrlPressed) modifiers += "Ctrl+";
        if (isAltPressed) modifiers += "Alt+";
        if (isShiftPressed) modifiers += "Shift+";
        
        var combinedText = string.IsNullOrEmpty(modifiers) ? keyText : modifiers + keyText;

        if (settings!.Verbose)
        {
            AnsiConsole.MarkupLine(string.IsNullOrEmpty(modifiers)
                ? $"Key [springgreen1]pressed[/]: {combinedText} (Code: [blue]{e.KeyCode}[/])"
                : $"Key combo [springgreen1]pressed[/]: {combinedText} (Code: [blue]{e.KeyCode}[/])");
        }

        // String == is an ordinal, case-sensitive comparison.
        if (!CheckKeyboardBinding(combinedText))
        {
            return;
        }

        try
        {
            api!.Keyboard(new KeyboardEvent
            {
                Alt = isAltPressed, 
                Ctrl = isCtrlPressed, 
                Shift = isShiftPressed,
                Text = combinedText,
                KeyCode = e.KeyCode
            }).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            if (settings.Verbose)
            {
                AnsiConsole.MarkupLine($"[red]API error: {ex.Message}[/]");
            }
        }
    }

    private void OnDevicesChanged(object? sender, EventArgs e)
    {
        if (settings!.Verbose)
        {
            AnsiConsole.MarkupLine($"[grey]Device list changed, updating...[/]");
        }

        // Re-posts the device list, filtered against the current config.
        SendDevices();
    }

    private bool IsDeviceIgnored(string deviceName)
    {
        if (config.IgnoredDevices.Count == 0)
        {
            return false;
        }

        // The comparison ignores case, and entries with blank names never match.
        return config.IgnoredDevices
            .Where(s => !string.IsNullOrWhiteSpace(s.Name))
            .Any(s => s.Name.Equals(deviceName, StringComparison.OrdinalIgnoreCase));
    }
    
    private bool CheckButtonBinding(int buttonIndex, string deviceId, ButtonType type)
    {
        // BindMode lets every non-ignored event through, whatever the bindings are.
        if (config.BindMode)
        {
            return true;
        }

        // A binding must match the device id, the index and the type.
        return config.Joystick.Any(p => p.DeviceId == deviceId && p.Index == buttonIndex && p.ButtonType == type);
    }
    
    private bool CheckKeyboardBinding(string text)
    {
        if (config.BindMode)
        {
            return true;
        }
        
        return config.Keyboard.Any(p => p.Text == text);
    }

    private void CleanupResources()
    {
        // Cancelling again is harmless when the loop has already stopped.
        cts.Cancel();

        if (cancelHandler != null)
        {
            // Once the handler is removed, a later Ctrl+C ends the process normally.
            Console.CancelKeyPress -= cancelHandler;
            cancelHandler = null;
        }

        httpClient?.Dispose();
        httpClient = null;
        
        configWatch?.Dispose();
        configWatch = null;

        if (rawInputManager != null)
        {
            // The handlers are detached before the manager is disposed.
            rawInputManager.ButtonChanged -= OnButtonChanged;
            rawInputManager.PovChanged -= OnPovChanged;
            rawInputManager.KeyboardKeyChanged -= OnKeyboardKeyChanged;
            rawInputManager.DevicesChanged -= OnDevicesChanged;
            rawInputManager.Dispose();
            rawInputManager = null;
        }
        
        // Disposed last, once nothing else can cancel it.
        cts.Dispose();
    }
}
