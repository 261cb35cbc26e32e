using System.Diagnostics;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace KeyBindings.Tests;

/// <summary>
/// Starts the built program as a child process on the stubs/win32 stand-in, with the devices script
/// given, and collects what it prints.
/// </summary>
internal sealed class ProgramRun : IDisposable
{
    private readonly Process process;
    private readonly StringBuilder output = new();
    private readonly string scriptPath = Path.GetTempFileName();

    public ProgramRun(string devicesScript, params string[] args)
    {
        File.WriteAllText(scriptPath, devicesScript);

        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "win32")))
            root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("stubs/win32");

        var startInfo = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment =
            {
                ["STUB_DEVICES"] = scriptPath,
                ["NO_COLOR"] = "1",
                ["LD_LIBRARY_PATH"] = Path.Combine(root, "stubs", "win32")
            }
        };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "KeyBindings.dll"));
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);

        process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) => Append(e.Data);
        process.ErrorDataReceived += (_, e) => Append(e.Data);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output
    {
        get { lock (output) return output.ToString(); }
    }

    private void Append(string? line)
    {
        if (line != null)
            lock (output) output.AppendLine(line);
    }

    /// <summary>
    /// Waits until the output holds the text, and fails the test if it doesn't within the time.
    /// </summary>
    public void WaitFor(string text, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!Output.Contains(text))
        {
            Assert.True(DateTime.UtcNow < deadline, $"'{text}' not printed; output:\n{Output}");
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Sends SIGINT, as Ctrl+C does, and returns the exit code.
    /// </summary>
    public int Interrupt()
    {
        Process.Start("kill", $"-INT {process.Id}")!.WaitForExit();
        return WaitForExit();
    }

    public int WaitForExit(int seconds = 20)
    {
        Assert.True(process.WaitForExit(seconds * 1000), $"still running; output:\n{Output}");
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Dispose()
    {
        if (!process.HasExited)
            process.Kill();
        process.Dispose();
        File.Delete(scriptPath);
    }
}
