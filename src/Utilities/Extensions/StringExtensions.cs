/*
 * Recognises a web address in typed or copied text. An http(s) address is taken as written; a
 * bare host ("example.com", "www.example.com:8080", "localhost", "192.168.1.1") gets "https://".
 * The result is the absolute URI in canonical form.
 */
namespace ValroTra.Utilities.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Normalizes <paramref name="text"/> to an absolute http(s) address. Text with spaces inside,
    /// another scheme, user info on a bare host, or a host that is neither "localhost", an IP
    /// address nor a dotted name ending in letters, is no address. Without a scheme, a path after
    /// the host is accepted only with <paramref name="allowPaths"/>, so "src/app.cs" is not taken
    /// for a site. <paramref name="preserveFragment"/> false drops the "#…" part.
    /// </summary>
    public static bool TryNormalizeUrl(this string? text, out string url, bool preserveFragment = true, bool allowPaths = false)
    {
        url = string.Empty;
        var candidate = (text ?? string.Empty).Trim();
        if (candidate.Length == 0 || candidate.Any(char.IsWhiteSpace)) return false;

        var hasScheme = candidate.Contains("://", StringComparison.Ordinal);
        if (!hasScheme)
        {
            var hostEnd = candidate.IndexOfAny(['/', '?', '#']);
            if (candidate.Contains('@') || (!allowPaths && hostEnd >= 0 && candidate[hostEnd] == '/' && hostEnd < candidate.Length - 1)) return false;
            candidate = "https://" + candidate;
        }

        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || !IsWebHost(uri, candidate))
        {
            return false;
        }

        url = preserveFragment || uri.Fragment.Length == 0
            ? uri.AbsoluteUri
            : uri.GetLeftPart(UriPartial.Query);
        return true;
    }

    /// <summary>
    /// An IPv4 host must be written out in four parts: Uri reads "1.2" as 1.0.0.2, which would
    /// make a decimal number an address.
    /// </summary>
    private static bool IsWebHost(Uri uri, string written)
    {
        var host = uri.IdnHost;
        if (host.Length == 0) return false;
        if (uri.HostNameType == UriHostNameType.IPv6) return true;
        if (uri.HostNameType == UriHostNameType.IPv4)
            return written.Contains("//" + host, StringComparison.Ordinal) || written.Contains("@" + host, StringComparison.Ordinal);
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
        var lastDot = host.LastIndexOf('.');
        if (lastDot <= 0 || lastDot == host.Length - 1) return false;
        var topLevel = host[(lastDot + 1)..];
        return topLevel.Length >= 2
            && (topLevel.All(char.IsAsciiLetter) || topLevel.StartsWith("xn--", StringComparison.OrdinalIgnoreCase))
            && host.Split('.').All(label => label.Length > 0 && label[0] != '-' && label[^1] != '-');
    }
}
