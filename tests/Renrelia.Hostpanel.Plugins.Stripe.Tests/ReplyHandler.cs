namespace Renrelia.Hostpanel.Plugins.Stripe.Tests;

/// <summary>Answers every request with what the given function makes of it.</summary>
internal sealed class ReplyHandler : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> _reply;

    /// <summary>Keeps the function that answers.</summary>
    public ReplyHandler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> reply)
    {
        _reply = reply;
    }

    /// <summary>Answers with the function.</summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        => _reply(request, cancellationToken);
}
