/*
 * Message handler used with --verbose. It prints each request's method, URI and JSON body,
 * forwards the request to a plain HttpClientHandler, then prints the response status.
 */
namespace KeyBindings.Commands.Relay;

using Spectre.Console;
using Spectre.Console.Json;

public class LoggingHandler : DelegatingHandler
{
    public LoggingHandler() : base()
    {
        // A DelegatingHandler needs an inner handler to send anything, so one is created here.
        InnerHandler = new HttpClientHandler();
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        AnsiConsole.MarkupLine($"Request: {request.Method} {request.RequestUri}");

        if (request.Content != null)
        {
            // Reading the content buffers it, so the body can still be sent afterwards.
            AnsiConsole.Write(new JsonText(await request.Content.ReadAsStringAsync(cancellationToken)));
        }

        var response = await base.SendAsync(request, cancellationToken);

        AnsiConsole.MarkupLine($"Response: {(int)response.StatusCode} {response.StatusCode}");

        return response;
    }
}
