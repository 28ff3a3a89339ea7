using System.Net;

namespace AirFlyout.Tests;

/// <summary>Answers every request from a function and records the URLs asked for; no network.</summary>
internal sealed class StubHttpHandler(Func<Uri, (HttpStatusCode Status, string Body)> respond) : HttpMessageHandler
{
    public List<string> Requests { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request.RequestUri!.AbsoluteUri);
        var (status, body) = respond(request.RequestUri!);
        return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }
}
