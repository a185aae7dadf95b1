using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Calravex.BranchAuth.AspNetCore;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Calravex.BranchAuth.Tests;

/// <summary>Tokens come from the identity stand-in, hosted in-process.</summary>
public sealed class BranchAuthTests(WebApplicationFactory<Program> identity) : IClassFixture<WebApplicationFactory<Program>> {
    private async Task<HttpStatusCode> GetOrdersAsync(string audience, int expiresIn, string scope, bool withTenant, string? expectedBody = null) {
        var fields = new Dictionary<string, string> {
            ["audience"] = audience, ["expires_in"] = $"{expiresIn}", ["client_id"] = "till-1", ["scope"] = scope,
        };
        if (withTenant) {
            fields["companyId"] = "7";
            fields["branchId"] = "12";
        }
        var issued = await identity.CreateClient().PostAsync("/connect/token", new FormUrlEncodedContent(fields));
        var token = (await issued.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString();

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Configuration["BranchApiAuth:Authority"] = "http://localhost";
        builder.Configuration["BranchApiAuth:RequireHttpsMetadata"] = "false";
        // The argument overrides this, so only tokens for "branch-api" pass.
        builder.Configuration["BranchApiAuth:Audience"] = "other-api";
        builder.AddBranchApiAuth("branch-api");
        builder.Services.Configure<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme,
            o => o.BackchannelHttpHandler = identity.Server.CreateHandler());
        await using var app = builder.Build();
        app.MapGet("/orders", (ITenantContext tenant, ClaimsPrincipal user) => $"{user.Identity!.Name} {tenant.CompanyId}/{tenant.BranchId}")
            .RequireAuthorization("orders.read");
        await app.StartAsync();

        var client = app.GetTestClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var response = await client.GetAsync("/orders");
        if (expectedBody is not null) {
            Assert.Equal(expectedBody, await response.Content.ReadAsStringAsync());
        }
        return response.StatusCode;
    }

    [Fact]
    public async Task Token_with_scope_and_tenant_reaches_the_endpoint() =>
        Assert.Equal(HttpStatusCode.OK, await GetOrdersAsync("branch-api", 3600, "audit.read orders.read", true, "till-1 7/12"));

    [Theory]
    [InlineData("other-api", 3600, "orders.read", true, HttpStatusCode.Unauthorized)]
    [InlineData("branch-api", -120, "orders.read", true, HttpStatusCode.Unauthorized)]
    [InlineData("branch-api", 3600, "orders.write", true, HttpStatusCode.Forbidden)]
    [InlineData("branch-api", 3600, "orders.read", false, HttpStatusCode.Forbidden)]
    public async Task Other_audience_expired_missing_scope_or_tenant_are_refused(
        string audience, int expiresIn, string scope, bool withTenant, HttpStatusCode expected) =>
        Assert.Equal(expected, await GetOrdersAsync(audience, expiresIn, scope, withTenant));

    [Fact]
    public void Startup_fails_without_authority_or_audience() {
        var noAuthority = Assert.Throws<InvalidOperationException>(
            () => new ServiceCollection().AddBranchApiAuth(o => o.Audience = "branch-api"));
        Assert.Contains("BranchApiAuth:Authority", noAuthority.Message);
        Assert.Throws<InvalidOperationException>(() => new ServiceCollection().AddBranchApiAuth(o => o.Authority = "http://localhost"));
    }

    [Fact]
    public async Task Policies_are_built_for_dotted_scope_names_and_configured_ones_win() {
        var services = new ServiceCollection().AddBranchTenantAuthorization();
        services.AddAuthorization(o => o.AddPolicy("orders.admin", p => p.RequireRole("admin")));
        var policies = services.BuildServiceProvider().GetRequiredService<IAuthorizationPolicyProvider>();

        var scope = Assert.Single((await policies.GetPolicyAsync("orders.read"))!.Requirements.OfType<ScopeRequirement>());
        Assert.Equal("orders.read", scope.Scope);
        Assert.Null(await policies.GetPolicyAsync("orders"));
        Assert.Null(await policies.GetPolicyAsync("orders.read\n"));
        Assert.IsType<RolesAuthorizationRequirement>(Assert.Single((await policies.GetPolicyAsync("orders.admin"))!.Requirements));
    }

    [Theory]
    [InlineData("scope=audit.read;scope=orders.write orders.read;companyId=7;branchId=12", true)]
    [InlineData("scope=Orders.Read;companyId=7;branchId=12", false)]
    [InlineData("scope=orders.read;companyId=7;companyId=8;branchId=12", false)]
    [InlineData("scope=orders.read;companyId=0;branchId=12", false)]
    [InlineData("scope=orders.read;companyId=+5;branchId=12", false)]
    [InlineData("scope=orders.read;companyId=7", false)]
    [InlineData("scope=orders.read;companyId=7;branchId=12", false, null)]
    public async Task Scope_handler_needs_the_scope_and_valid_tenant_claims(string claims, bool expected, string? authenticationType = "Bearer") {
        var user = new ClaimsPrincipal(new ClaimsIdentity(
            claims.Split(';').Select(c => c.Split('=')).Select(c => new Claim(c[0], c[1])), authenticationType));
        var context = new AuthorizationHandlerContext([new ScopeRequirement("orders.read")], user, null);

        await new ScopeRequirementHandler().HandleAsync(context);

        Assert.Equal(expected, context.HasSucceeded);
    }

    [Fact]
    public void Tenant_context_throws_when_no_tenant_is_available() {
        var tenant = new ClaimsTenantContext(new HttpContextAccessor { HttpContext = new DefaultHttpContext() });

        Assert.False(tenant.IsAvailable);
        Assert.Throws<TenantUnavailableException>(() => tenant.CompanyId);
        Assert.Throws<TenantUnavailableException>(() => tenant.BranchId);
    }
}
