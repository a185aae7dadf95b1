using System.Text.Json;
using Calravex.BranchAuth.AspNetCore;
using Calravex.BranchAuth.Diagnostics;

var builder = WebApplication.CreateBuilder(args);
builder.AddBranchApiAuth("branch-api");
builder.Services.AddSingleton(new HttpTraceServiceName("branch-api"));
builder.Services.Configure<HttpTraceOptions>(builder.Configuration.GetSection("HttpTrace"));

var app = builder.Build();
// Tracing first, so requests that authentication or authorization turn away are traced too.
app.UseHttpTracing();
app.UseAuthentication();
app.UseAuthorization();

app.MapGet("/health", () => "ok");
app.MapGet("/orders", (ITenantContext tenant) => new { tenant.CompanyId, tenant.BranchId })
    .RequireAuthorization("orders.read");
app.MapPost("/orders", (JsonElement order, ITenantContext tenant) => new { order, tenant.BranchId })
    .RequireAuthorization("orders.write");

app.Run();
