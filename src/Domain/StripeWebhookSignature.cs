using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>
/// Verification of the <c>Stripe-Signature</c> header:
/// <c>t=&lt;unix&gt;,v1=&lt;hex&gt;[,v1=&lt;hex&gt;]</c>, the scheme
/// <c>hex(hmac-sha256(secret, "{t}.{rawBody}"))</c>.
/// </summary>
/// <remarks>
/// The body goes in exactly as it arrived: parsing and re-serialising it breaks the signature.
/// </remarks>
internal static class StripeWebhookSignature
{
    /// <summary>
    /// Applies in both directions: a timestamp this far in the past or in the future is Expired.
    /// </summary>
    public static readonly TimeSpan DefaultTolerance = TimeSpan.FromMinutes(5);

    private const string TimestampName = "t";

    private const string SignatureName = "v1";

    /// <summary>Checks the body against the header; nothing is said about the event's content.</summary>
    public static StripeSignatureVerdict Verify(
        ReadOnlySpan<byte> body,
        string? header,
        string secret,
        DateTimeOffset now,
        TimeSpan tolerance)
    {
        ArgumentException.ThrowIfNullOrEmpty(secret);

        if (string.IsNullOrWhiteSpace(header))
        {
            return StripeSignatureVerdict.Missing;
        }

        string? timestamp = null;
        var signatures = new List<string>();
        // Elements without '=' are skipped, other schemes such as v0 are ignored, a repeated t
        // keeps the last value, and every v1 is kept so that any one of them can match.
        foreach (var element in header.Split(','))
        {
            // The limit of 2 keeps any '=' inside the value.
            var pair = element.Split('=', 2);
            if (pair.Length != 2)
            {
                continue;
            }

            var name = pair[0].Trim();
            if (name == TimestampName)
            {
                timestamp = pair[1].Trim();
            }
            else if (name == SignatureName)
            {
                signatures.Add(pair[1].Trim());
            }
        }

        // NumberStyles.None takes digits only, so a sign, inner spaces or a value beyond long
        // gives Malformed.
        if (timestamp is null || !long.TryParse(timestamp, NumberStyles.None, CultureInfo.InvariantCulture, out var unix)
            || signatures.Count == 0)
        {
            return StripeSignatureVerdict.Malformed;
        }

        // The timestamp text is signed as sent, not the parsed number: "t=012" signs "012." and
        // not "12.".
        var expected = Sign(body, timestamp, secret);
        var matched = false;
        foreach (var presented in signatures)
        {
            var candidate = Encoding.ASCII.GetBytes(presented);

            // Constant-time, and over every signature: no early exit at the first match.
            matched |= candidate.Length == expected.Length
                   && CryptographicOperations.FixedTimeEquals(candidate, expected);
        }

        if (!matched)
        {
            return StripeSignatureVerdict.Mismatch;
        }

        // Age is judged only after a match, so an unsigned header never learns Expired. Duration()
        // counts clock skew both ways: with the default 5 minutes, a timestamp 6 minutes ahead is
        // Expired.
        var age = now - DateTimeOffset.FromUnixTimeSeconds(unix);
        return age.Duration() > tolerance
            ? StripeSignatureVerdict.Expired
            : StripeSignatureVerdict.Valid;
    }

    /// <summary>
    /// The lower-case hex digest Stripe would put in <c>v1</c>, as ASCII bytes for a
    /// constant-time compare against the header.
    /// </summary>
    public static byte[] Sign(ReadOnlySpan<byte> body, string timestamp, string secret)
    {
        var prefix = Encoding.UTF8.GetBytes(timestamp + ".");

        var signed = new byte[prefix.Length + body.Length];
        prefix.CopyTo(signed, 0);
        body.CopyTo(signed.AsSpan(prefix.Length));

        var digest = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), signed);
        // Hex is compared byte for byte and Convert.ToHexString gives upper case, so it is lowered
        // to match.
        return Encoding.ASCII.GetBytes(Convert.ToHexString(digest).ToLowerInvariant());
    }
}
