using Microsoft.AspNetCore.Builder;

namespace Calravex.BranchAuth.Diagnostics;

public static class HttpTraceApplicationBuilderExtensions {
    /// <summary>
    /// Adds inbound HTTP capture. Place it ahead of routing and error handling so it always
    /// runs, even when a later middleware short-circuits or throws.
    /// </summary>
    public static IApplicationBuilder UseHttpTracing(this IApplicationBuilder app) {
        // Order matters: it only sees what runs after it in the pipeline.
        return app.UseMiddleware<HttpTraceMiddleware>();
    }
}
