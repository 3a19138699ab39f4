using System.Net;

namespace Renrelia.Hostpanel.Plugins.Stripe.Tests;

/// <summary>Passes requests on and keeps each as "METHOD path?query" plus its decoded form body.</summary>
internal sealed class RecordingHandler : DelegatingHandler
{
    /// <summary>Forwards to the given handler.</summary>
    public RecordingHandler(HttpMessageHandler inner) : base(inner)
    {
    }

    /// <summary>The requests sent so far, oldest first.</summary>
    public List<string> Requests { get; } = [];

    /// <summary>Records the request, then sends it on.</summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add($"{request.Method} {WebUtility.UrlDecode(request.RequestUri!.PathAndQuery)}\n{WebUtility.UrlDecode(body)}");
        return await base.SendAsync(request, cancellationToken);
    }
}
