using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace KeyBindings.Tests;

public class RelayTests
{
    /// <summary>
    /// The test's own HTTP listener stands in for the overlay and records each POST as
    /// "path:fields".
    /// </summary>
    [Fact]
    public void RelaySendsDevicesAndBoundInputFollowingTheConfigFile()
    {
        // Port 0 lets the OS pick a free port, which is released so the HttpListener can take it.
        var portFinder = new TcpListener(IPAddress.Loopback, 0);
        portFinder.Start();
        var port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
        portFinder.Stop();

        using var overlay = new HttpListener();
        overlay.Prefixes.Add($"http://localhost:{port}/");
        overlay.Start();
        var requests = new BlockingCollection<(string Path, JsonElement Body)>();
        _ = Task.Run(() =>
        {
            while (overlay.IsListening)
            {
                var context = overlay.GetContext();
                // Each body is parsed as JSON. The response carries no body, only the status.
                requests.Add((context.Request.Url!.AbsolutePath, JsonDocument.Parse(context.Request.InputStream).RootElement));
                context.Response.Close();
            }
        });

        // Spaces and brackets in the path make the config path travel through quoting and markup
        // unchanged.
        var configDirectory = Directory.CreateTempSubdirectory("key bindings [test] ");
        var configPath = Path.Combine(configDirectory.FullName, "key_bindings.json");
        File.WriteAllText(configPath, """
            {"keyboard": [{"text": "Ctrl+A"}], "ignoredDevices": [{"name": "HID Device 1209:0002"}]}
            """);
        // The relay watches this process and exits when it ends, which bounds the run to about ten
        // seconds.
        using var parent = Process.Start("sleep", "10");
        using var run = new ProgramRun(Devices.Script, "relay", "--port", $"{port}", "--config", configPath, "--parent-pid", $"{parent.Id}");

        var seen = new List<string>();
        var stickId = "";
        string Next()
        {
            // Each request gets 15 seconds, and the failure message lists what arrived so far and
            // the program output.
            Assert.True(requests.TryTake(out var request, 15000), $"no request after {string.Join(", ", seen)}; output:\n{run.Output}");
            var body = request.Body;
            // Button and hat events carry the device id from the device list.
            if (request.Path is "/input" or "/pov")
                Assert.Equal(stickId, body.GetProperty("deviceId").GetString());
            var text = request.Path switch
            {
                "/devices" => string.Join(",", body.EnumerateArray().Select(d =>
                {
                    // Holds the id of the last listed device. With the gamepad ignored, only Stick
                    // is listed.
                    stickId = d.GetProperty("id").GetString()!;
                    return d.GetProperty("name").GetString();
                })),
                "/input" => $"{body.GetProperty("index")}:{body.GetProperty("pressed")}",
                "/pov" => $"{body.GetProperty("index")}:{body.GetProperty("value")}",
                _ => body.GetProperty("text").GetString()
            };
            seen.Add($"{request.Path}:{text}");
            return seen[^1];
        }

        // The ignored gamepad is left out of the device list.
        Assert.Equal("/devices:Stick", Next());
        // The raw string uses $$ so JSON braces stay literal and only {{stickId}} is interpolated.
        File.WriteAllText(configPath, $$"""
            {"joystick": [{"deviceId": "{{stickId}}", "index": 1, "buttonType": "Button"}],
             "keyboard": [{"text": "Ctrl+A"}], "ignoredDevices": [{"name": "HID Device 1209:0002"}]}
            """);

        // Only the bound button and key; then the joystick's unplug and plug.
        Assert.Equal("/input:1:True", Next());
        Assert.Equal("/input:1:False", Next());
        Assert.Equal("/keyboard:Ctrl+A", Next());
        // Unplugging the joystick leaves an empty device list.
        Assert.Equal("/devices:", Next());
        Assert.Equal("/devices:Stick", Next());

        // Bind mode forwards input that has no binding: the hat, button 3 and B.
        File.WriteAllText(configPath, """{"bindMode": true}""");
        Assert.Equal("/pov:0:4", Next());
        Assert.Equal("/input:3:True", Next());
        Assert.Equal("/keyboard:B", Next());

        Assert.Equal(0, run.WaitForExit());
        Assert.Contains("Parent process terminated", run.Output);
        // No request may remain after the relay has exited.
        Assert.Empty(requests);
        configDirectory.Delete(true);
    }
}
