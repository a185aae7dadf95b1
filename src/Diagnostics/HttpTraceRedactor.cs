using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Calravex.BranchAuth.Diagnostics;

/// <summary>Masks secrets before anything reaches a trace step.</summary>
public static partial class HttpTraceRedactor {
    private const string Mask = "***";
    private const string FormType = "application/x-www-form-urlencoded";

    /// <summary>
    /// One list for headers, text and bodies: a name is secret when it contains an entry, ignoring
    /// case, "-" and "_". It covers Authorization, Proxy-Authorization, Cookie and Set-Cookie.
    /// </summary>
    private static readonly string[] _secretNames =
        ["password", "passwd", "secret", "token", "apikey", "authorization", "cookie", "credential"];

    public static string RedactQuery(string url) {
        var start = url.IndexOf('?');
        return start < 0 ? url : url[..(start + 1)] + MaskValues(url[(start + 1)..]);
    }

    public static IReadOnlyDictionary<string, string> RedactHeaders(IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers) {
        var redacted = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, values) in headers) {
            redacted[name] = IsSecret(name) ? Mask : string.Join(", ", values);
        }
        return redacted.AsReadOnly();
    }

    public static string RedactText(string text) {
        text = BearerToken().Replace(text, "Bearer " + Mask);
        return SecretPair().Replace(text, m => !IsSecret(m.Groups["name"].Value) ? m.Value
            : m.Groups["prefix"].Value + (m.Groups["value"].Value.StartsWith('"') ? $"\"{Mask}\"" : Mask));
    }

    public static string RedactBody(string? contentType, string text, int maxChars) {
        var mediaType = MediaType(contentType);
        var redacted = IsJson(mediaType) ? RedactJson(text)
            : mediaType == FormType ? MaskValues(text)
            : RedactText(text);
        return redacted.Length <= maxChars ? redacted
            : $"{redacted[..maxChars]}...[{redacted.Length - maxChars} chars cut]";
    }

    public static bool IsBinary(string? contentType) {
        if (string.IsNullOrEmpty(contentType)) {
            return false;
        }
        var mediaType = MediaType(contentType);
        return !(mediaType.StartsWith("text/", StringComparison.Ordinal) || IsJson(mediaType) || mediaType.EndsWith("xml", StringComparison.Ordinal)
            || mediaType == FormType || mediaType.EndsWith("javascript", StringComparison.Ordinal));
    }

    private static bool IsSecret(string name) {
        var folded = name.Replace("-", "").Replace("_", "").ToLowerInvariant();
        return _secretNames.Any(folded.Contains);
    }

    // Names are kept and every value is masked, as in a query string or a form body.
    private static string MaskValues(string pairs) =>
        string.Join('&', pairs.Split('&').Select(pair => pair.Split('=', 2)[0] + "=" + Mask));

    private static string MediaType(string? contentType) =>
        (contentType ?? "").Split(';')[0].Trim().ToLowerInvariant();

    private static bool IsJson(string mediaType) =>
        mediaType == "application/json" || mediaType.EndsWith("+json", StringComparison.Ordinal);

    private static string RedactJson(string text) {
        try {
            var node = JsonNode.Parse(text);
            MaskSecrets(node);
            return node?.ToJsonString() ?? text;
        } catch (JsonException) {
            return RedactText(text);
        }
    }

    private static void MaskSecrets(JsonNode? node) {
        if (node is JsonObject obj) {
            foreach (var (name, value) in obj.ToList()) {
                if (IsSecret(name)) {
                    obj[name] = Mask;
                } else {
                    MaskSecrets(value);
                }
            }
        } else if (node is JsonArray array) {
            foreach (var item in array) {
                MaskSecrets(item);
            }
        }
    }

    [GeneratedRegex(@"\bBearer\s+[A-Za-z0-9\-._~+/]+=*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BearerToken();

    /// <summary><c>"name": "value"</c> or <c>name=value</c>; a value stops at a quote, space or separator.</summary>
    [GeneratedRegex(@"(?<prefix>""(?<name>[\w-]+)""\s*:\s*|\b(?<name>[\w-]+)=)(?<value>""[^""]*""|[^\s&,;""}\]]+)", RegexOptions.CultureInvariant)]
    private static partial Regex SecretPair();
}
