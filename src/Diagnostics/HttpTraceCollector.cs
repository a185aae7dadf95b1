using System.Collections.Concurrent;

namespace Calravex.BranchAuth.Diagnostics;

/// <summary>Gathers the steps of one trace; the current collector flows with the async context.</summary>
public sealed class HttpTraceCollector {
    private static readonly AsyncLocal<HttpTraceCollector?> _current = new();
    private readonly ConcurrentQueue<HttpTraceStep> _steps = new();

    private HttpTraceCollector(string traceId) {
        TraceId = traceId;
    }

    public string TraceId { get; }

    public IReadOnlyList<HttpTraceStep> Steps => _steps.ToArray();

    public void Add(HttpTraceStep step) => _steps.Enqueue(step);

    /// <summary>
    /// Joins the collector already current in this async flow, else starts a new one and makes it
    /// current. Disposing the result puts back the previous one.
    /// </summary>
    public static IDisposable Begin(out HttpTraceCollector collector) {
        var previous = _current.Value;
        collector = previous ?? new HttpTraceCollector(Guid.NewGuid().ToString("N"));
        _current.Value = collector;
        return new Scope(previous);
    }

    private sealed class Scope(HttpTraceCollector? previous) : IDisposable {
        public void Dispose() => _current.Value = previous;
    }
}
