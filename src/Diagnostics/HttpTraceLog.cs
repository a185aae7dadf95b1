using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Calravex.BranchAuth.Diagnostics;

public static partial class HttpTraceLog {
    public static void Write(ILogger logger, HttpTraceStep step) =>
        Step(logger, step.Direction, step.Method, step.Url, step.StatusCode, step.DurationMs, step.TraceId,
            JsonSerializer.Serialize(step));

    [LoggerMessage(EventId = 1, Level = LogLevel.Information,
        Message = "HTTP {Direction} {Method} {Url} -> {StatusCode} in {DurationMs:0.0} ms, trace {TraceId}: {Step}")]
    private static partial void Step(ILogger logger, string direction, string method, string url, int? statusCode,
        double durationMs, string traceId, string step);
}
