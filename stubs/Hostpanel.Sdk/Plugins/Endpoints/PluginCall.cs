// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>An HTTP request the panel relays to a plug-in: its raw body and its headers.</summary>
public sealed class PluginCall
{
    private readonly Dictionary<string, string> _headers;

    /// <summary>Keeps the body as it arrived and the headers, their names matched without regard to case.</summary>
    public PluginCall(byte[] body, IEnumerable<KeyValuePair<string, string>> headers)
    {
        Body = body;
        _headers = new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The body bytes exactly as they arrived.</summary>
    public byte[] Body { get; }

    /// <summary>The value of a header, or null when the request has none of that name.</summary>
    public string? Header(string name) => _headers.TryGetValue(name, out var value) ? value : null;
}
