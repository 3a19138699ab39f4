// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>
/// Sends a plug-in's requests with a deadline on the panel's clock, reads bodies up to a cap, and
/// checks where an answer came from; every failure is a <see cref="PluginHttpException"/>.
/// </summary>
public sealed class PluginHttp
{
    private const int BufferSize = 16 * 1024;

    private readonly TimeProvider _clock;

    /// <summary>Runs deadlines on the given clock.</summary>
    public PluginHttp(TimeProvider clock)
    {
        _clock = clock;
    }

    /// <summary>Sends the request and returns once the headers have arrived, within the timeout.</summary>
    public async Task<HttpResponseMessage> SendAsync(
        HttpClient client, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct)
    {
        using var deadline = new CancellationTokenSource(timeout, _clock);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, deadline.Token);
        try
        {
            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        }
        catch (OperationCanceledException e) when (deadline.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout, "The request timed out.", e);
        }
        catch (HttpRequestException e)
        {
            throw new PluginHttpException(PluginHttpFault.Transport, "The request failed.", e);
        }
    }

    /// <summary>Reads the whole body, refusing one longer than maxBytes or slower than the timeout.</summary>
    public async Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct)
    {
        if (response.Content.Headers.ContentLength > maxBytes)
        {
            throw Oversized();
        }

        using var deadline = new CancellationTokenSource(timeout, _clock);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, deadline.Token);
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(linked.Token);
            using var body = new MemoryStream();
            var buffer = new byte[BufferSize];
            int read;
            while ((read = await stream.ReadAsync(buffer, linked.Token)) > 0)
            {
                if (body.Length + read > maxBytes)
                {
                    throw Oversized();
                }

                body.Write(buffer, 0, read);
            }

            return body.ToArray();
        }
        catch (OperationCanceledException e) when (deadline.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout, "Reading the response timed out.", e);
        }
        catch (IOException e)
        {
            throw new PluginHttpException(PluginHttpFault.Transport, "Reading the response failed.", e);
        }
    }

    /// <summary>Refuses a response whose final request address has another scheme, host or port than expected.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri expected)
    {
        var final = response.RequestMessage?.RequestUri;
        if (final is null
            || !string.Equals(final.Scheme, expected.Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(final.Host, expected.Host, StringComparison.OrdinalIgnoreCase)
            || final.Port != expected.Port)
        {
            throw new PluginHttpException(PluginHttpFault.RedirectedAway, "The response came from another address.");
        }
    }

    private static PluginHttpException Oversized()
        => new(PluginHttpFault.OversizedResponse, "The response is larger than allowed.");
}
