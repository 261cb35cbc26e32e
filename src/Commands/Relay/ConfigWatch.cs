/*
 * Watches one JSON file and raises ConfigChanged with the parsed Config. Every change, creation,
 * deletion or rename of the file goes through a 100 ms debounce, and each new event cancels the
 * pending timer, so a burst of events triggers one read. A missing file produces a default Config.
 * JSON that parses to null raises nothing, and read or parse errors are printed instead.
 * ReadAndProcessConfig can also be called directly for an initial load, and Dispose stops the
 * watcher and cancels any pending read.
 */
namespace KeyBindings.Commands.Relay;

using Spectre.Console;
using System.Text.Json;

public sealed class ConfigWatch : IDisposable
{
    public event EventHandler<ConfigChangedEventArgs>? ConfigChanged;

    /// <summary>
    /// Guards the swapping and disposing of debounceTokenSource, which watcher callbacks and
    /// Dispose can reach concurrently.
    /// </summary>
    private readonly object @lock = new();

    public readonly FileSystemWatcher watcher;
    private readonly string file;
    /// <summary>
    /// Token source of the currently pending delayed read; it is replaced on every file event.
    /// </summary>
    private CancellationTokenSource debounceTokenSource = new();

    public ConfigWatch(string file)
    {
        this.file = file;

        if (string.IsNullOrEmpty(file))
        {
            // An empty path is reported with ArgumentNullException as well.
            throw new ArgumentNullException(nameof(file), "File path cannot be null or empty");
        }

        var directory = Path.GetDirectoryName(file);
        var fileName = Path.GetFileName(file);

        // A bare name is rejected: "config.json" gives an empty directory, so callers must pass a
        // path that includes a folder.
        if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(fileName))
        {
            throw new ArgumentException("Invalid file path format", nameof(file));
        }

        // The exact file-name filter limits events to this one file. The buffer is raised from the
        // 8 KB default so bursts are less likely to overflow into Error events.
        this.watcher = new FileSystemWatcher
        {
            Path = directory,
            Filter = fileName,
            NotifyFilter = NotifyFilters.LastWrite 
                         | NotifyFilters.CreationTime 
                         | NotifyFilters.FileName,
            InternalBufferSize = 128 * 1024 // 128KB buffer
        };

        watcher.Changed += OnFileChanged;
        watcher.Created += OnFileChanged;
        // Deletion and rename are watched too, so removing the file reloads a default Config.
        watcher.Deleted += OnFileChanged;
        watcher.Renamed += OnFileChanged;
        watcher.Error += WatcherOnError;

        // Raising starts only after every handler is attached.
        watcher.EnableRaisingEvents = true;
    }

    private static void WatcherOnError(object sender, ErrorEventArgs e)
    {
        AnsiConsole.WriteException(e.GetException());
    }

    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        DebounceEvent(ReadAndProcessConfig);
    }

    public void ReadAndProcessConfig()
    {
        // A missing file resets the bindings to a default Config instead of keeping the previous
        // one.
        if(!File.Exists(file))
        {
            OnConfigChanged(new ConfigChangedEventArgs(new Config()));
            return;
        }

        try
        {
            // FileShare.ReadWrite lets the read open the file while another process still holds it
            // open for writing.
            using var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fileStream);
            
            var content = reader.ReadToEnd();
            var config = JsonSerializer.Deserialize(content, ConfigContext.Default.Config);
            
            // A JSON literal null deserializes to null; nothing is raised, so subscribers keep
            // their previous config.
            if (config != null)
            {
                OnConfigChanged(new ConfigChangedEventArgs(config));
            }
        }
        catch (Exception ex)
        {
            // Malformed JSON or an IO failure is only printed; the last good config stays in
            // effect.
            AnsiConsole.WriteException(ex);
        }
    }

    private void DebounceEvent(Action action)
    {
        CancellationTokenSource cancelTokenSource;
        lock (@lock)
        {
            // Cancelling the previous delay makes its continuation see IsCanceled and skip. For
            // example, three events 30 ms apart give one read 100 ms after the third.
            debounceTokenSource.Cancel();
            debounceTokenSource.Dispose();
            debounceTokenSource = new CancellationTokenSource();
            // The source is captured locally so the token used below belongs to this call even if
            // a later event swaps the field.
            cancelTokenSource = debounceTokenSource;
        }

        // The continuation runs on the thread pool, so ConfigChanged handlers run off the
        // watcher's thread.
        Task.Delay(TimeSpan.FromMilliseconds(100), cancelTokenSource.Token)
            .ContinueWith(task =>
            {
                if (task.IsCanceled) return;
                
                try
                {
                    // Exceptions thrown by the read or by ConfigChanged handlers end here without
                    // any output.
                    action();
                }
                catch (Exception)
                {
                }
            }, TaskScheduler.Default);
    }

    private void OnConfigChanged(ConfigChangedEventArgs e)
    {
        ConfigChanged?.Invoke(this, e);
    }

    public void Dispose()
    {
        // Raising is switched off before the handlers are removed, so the watcher stops delivering
        // new events.
        watcher.EnableRaisingEvents = false;
        watcher.Changed -= OnFileChanged;
        watcher.Created -= OnFileChanged;
        watcher.Deleted -= OnFileChanged;
        watcher.Renamed -= OnFileChanged;
        watcher.Error -= WatcherOnError;
        watcher.Dispose();
        // Cancelling here keeps a pending debounced read from running after disposal.
        lock (@lock)
        {
            debounceTokenSource.Cancel();
            debounceTokenSource.Dispose();
        }
    }
}
