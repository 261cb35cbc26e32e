// Stand-in for the overlay that `relay` talks to: a small HTTP server on localhost that answers 200
// to every POST and prints its path and body, one request a line.
// Start: dotnet run stubs/overlay/overlay.cs -- [port]   (port 4444 by default)
using System.Net;

var port = args.Length > 0 ? int.Parse(args[0]) : 4444;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Start();
Console.WriteLine($"overlay stand-in listening on http://localhost:{port}/");

while (true)
{
    var context = listener.GetContext();
    using (var reader = new StreamReader(context.Request.InputStream))
    {
        Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} {reader.ReadToEnd()}");
    }
    context.Response.StatusCode = 200;
    context.Response.Close();
}
