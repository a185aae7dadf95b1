namespace Calravex.BranchAuth.Diagnostics;

/// <summary>Bound by the caller, e.g. <c>services.Configure&lt;HttpTraceOptions&gt;(section)</c>.</summary>
public sealed class HttpTraceOptions {
    public bool Enabled { get; set; } = true;
    /// <summary>Path prefixes that run with no capture.</summary>
    public List<string> ExcludePaths { get; set; } = [];
    public int MaxBodyChars { get; set; } = 4096;
}

/// <summary>The name this service writes into each step; registered by the caller as a singleton.</summary>
public sealed record HttpTraceServiceName(string Name);

public sealed record HttpTraceStep(
    DateTimeOffset OccurredAt, string Service, string Direction, string Method, string Url,
    int? StatusCode, double DurationMs,
    IReadOnlyDictionary<string, string> RequestHeaders, IReadOnlyDictionary<string, string> ResponseHeaders,
    string? RequestBody, string? ResponseBody, string? Error, string TraceId);
