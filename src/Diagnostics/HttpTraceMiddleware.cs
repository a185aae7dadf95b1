/*
 * Records each inbound HTTP exchange as one HttpTraceStep, adds it to a collector opened for the
 * request and writes it to the log. The request body is buffered, read and rewound before the rest
 * of the pipeline runs. The response body is redirected into memory so it can be read, then copied
 * back to the real stream in a finally block, so a step is produced even when downstream code
 * throws. URLs, headers, bodies and exception messages pass through HttpTraceRedactor before they
 * are stored.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Calravex.BranchAuth.Diagnostics;

/// <summary>Captures one exchange per request into the propagated HttpTraceCollector.</summary>
public sealed class HttpTraceMiddleware {
    private readonly RequestDelegate _next;
    private readonly IOptionsMonitor<HttpTraceOptions> _options;
    private readonly HttpTraceServiceName _service;
    private readonly ILogger _logger;

    public HttpTraceMiddleware(RequestDelegate next, IOptionsMonitor<HttpTraceOptions> options,
        ILoggerFactory loggers, HttpTraceServiceName service) {
        _next = next;
        _options = options;
        _service = service;
        _logger = loggers.CreateLogger("Calravex.HttpTrace");
    }

    public async Task InvokeAsync(HttpContext context) {
        ArgumentNullException.ThrowIfNull(context);

        var options = _options.CurrentValue;
        var path = context.Request.Path.Value ?? "";
        // Exclusions are case-insensitive prefixes: an entry "/health" also skips "/HEALTH/live"
        // and "/healthz".
        if (!options.Enabled || options.ExcludePaths.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase))) {
            await _next(context).ConfigureAwait(false);
            return;
        }

        // The collector scope is disposed when InvokeAsync returns, after the step has been added
        // in the finally block.
        using var scope = HttpTraceCollector.Begin(out var collector);

        var startedAt = DateTimeOffset.UtcNow;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var request = context.Request;
        var url = HttpTraceRedactor.RedactQuery(request.Path + request.QueryString);
        var requestHeaders = HttpTraceRedactor.RedactHeaders(
            request.Headers.Select(h => new KeyValuePair<string, IEnumerable<string>>(h.Key, h.Value.Select(v => v ?? ""))));
        var requestBody = await ReadRequestAsync(request, options.MaxBodyChars).ConfigureAwait(false);

        var originalResponse = context.Response.Body;
        await using var capture = new MemoryStream();
        // Until the finally block restores the original stream, everything downstream writes lands
        // in this buffer and nothing reaches the client.
        context.Response.Body = capture;
        string? error = null;
        try {
            await _next(context).ConfigureAwait(false);
        } catch (Exception e) {
            // Only the exception type and the redacted message are kept; the original exception is
            // rethrown, and the step then records no status code.
            error = $"{e.GetType().Name}: {HttpTraceRedactor.RedactText(e.Message)}";
            throw;
        } finally {
            capture.Position = 0;
            string? responseBody = null;
            var contentType = context.Response.ContentType;
            if (capture.Length > 0) {
                if (HttpTraceRedactor.IsBinary(contentType)) {
                    responseBody = $"[binary {contentType}, {capture.Length} bytes]";
                } else {
                    // leaveOpen keeps the buffer usable for the copy below; the second rewind is
                    // needed because reading left the position at the end.
                    using var reader = new StreamReader(capture, leaveOpen: true);
                    responseBody = HttpTraceRedactor.RedactBody(contentType, await reader.ReadToEndAsync().ConfigureAwait(false), options.MaxBodyChars);
                }
            }
            capture.Position = 0;
            // The real stream is restored before copying so outer middleware and the server see
            // the original body; an empty buffer skips the copy.
            context.Response.Body = originalResponse;
            if (capture.Length > 0) {
                await capture.CopyToAsync(originalResponse).ConfigureAwait(false);
            }

            // Falls back to the collector's trace id when no Activity is current.
            var step = new HttpTraceStep(
                OccurredAt: startedAt, Service: _service.Name, Direction: "in",
                Method: request.Method, Url: url,
                StatusCode: error is null ? context.Response.StatusCode : null,
                DurationMs: watch.Elapsed.TotalMilliseconds,
                RequestHeaders: requestHeaders,
                ResponseHeaders: HttpTraceRedactor.RedactHeaders(context.Response.Headers.Select(
                    h => new KeyValuePair<string, IEnumerable<string>>(h.Key, h.Value.Select(v => v ?? "")))),
                RequestBody: requestBody,
                ResponseBody: responseBody,
                Error: error,
                TraceId: System.Diagnostics.Activity.Current?.TraceId.ToHexString() ?? collector.TraceId);
            collector.Add(step);
            HttpTraceLog.Write(_logger, step);
        }
    }

    private static async Task<string?> ReadRequestAsync(HttpRequest request, int maxChars) {
        // No body is assumed when the length is zero, or when it is unknown and no
        // Transfer-Encoding header is present, as it is for chunked uploads.
        if (request.ContentLength == 0 || (request.ContentLength is null && !request.Headers.ContainsKey("Transfer-Encoding"))) {
            return null;
        }
        if (HttpTraceRedactor.IsBinary(request.ContentType)) {
            // For chunked bodies ContentLength is null, so the byte count in this placeholder is
            // empty.
            return $"[binary {request.ContentType}, {request.ContentLength} bytes]";
        }
        // Buffering lets the body be read here and then rewound, so the endpoint still reads it
        // from the start.
        request.EnableBuffering();
        using var reader = new StreamReader(request.Body, leaveOpen: true);
        var text = await reader.ReadToEndAsync().ConfigureAwait(false);
        request.Body.Position = 0;
        return HttpTraceRedactor.RedactBody(request.ContentType, text, maxChars);
    }
}
