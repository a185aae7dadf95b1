/*
 * Wires bearer-token authentication and scope-based authorization into an ASP.NET Core host. The
 * builder overload binds the BranchApiAuth configuration section, then forces the audience to the
 * caller's argument, and hands off to the service-collection overload. That overload checks the
 * options up front, configures JwtBearer from them and then registers the authorization services.
 * ScopeRequirementHandler, one of those services, grants a ScopeRequirement when the token lists
 * the scope and tenant claims are present.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace Calravex.BranchAuth.AspNetCore;

/// <summary>
/// Settings bound from the BranchApiAuth section; Authority and Audience start empty and must be
/// set before registration succeeds.
/// </summary>
public sealed class BranchApiAuthOptions {
    public const string SectionName = "BranchApiAuth";

    public string Authority { get; set; } = "";
    public string Audience { get; set; } = "";
    public bool RequireHttpsMetadata { get; set; } = true;
    /// <summary>
    /// Tolerance on lifetime checks: with the one-minute default, a token whose exp is 12:00:00 is
    /// still accepted until 12:01:00.
    /// </summary>
    public TimeSpan ClockSkew { get; set; } = TimeSpan.FromMinutes(1);
}

public static class BranchApiAuthExtensions {
    /// <summary>Registers JWT validation bound to one configured audience.</summary>
    public static IHostApplicationBuilder AddBranchApiAuth(this IHostApplicationBuilder builder, string audience) {
        ArgumentNullException.ThrowIfNull(builder);
        var section = builder.Configuration.GetSection(BranchApiAuthOptions.SectionName);

        builder.Services.AddBranchApiAuth(options => {
            section.Bind(options);
            options.Audience = audience;
        });

        return builder;
    }

    public static IServiceCollection AddBranchApiAuth(
        this IServiceCollection services,
        Action<BranchApiAuthOptions> configure) {
        ArgumentNullException.ThrowIfNull(configure);

        var options = new BranchApiAuthOptions();
        configure(options);

        // The checks run at registration, so a missing Authority or Audience throws while services
        // are being registered, before any scheme is added, rather than on the first request.
        if (string.IsNullOrWhiteSpace(options.Authority)) {
            throw new InvalidOperationException(
                $"{BranchApiAuthOptions.SectionName}:Authority is required.");
        }
        if (string.IsNullOrWhiteSpace(options.Audience)) {
            throw new InvalidOperationException("An audience is required.");
        }

        services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer(jwt => {
                jwt.Authority = options.Authority;
                jwt.Audience = options.Audience;
                jwt.RequireHttpsMetadata = options.RequireHttpsMetadata;

                // Keep the raw claim names ("scope", "client_id") instead of .NET's
                // legacy remapping to long URI claims. "client_id" becomes the Name claim.
                jwt.MapInboundClaims = false;

                jwt.TokenValidationParameters.ValidateIssuer = true;
                jwt.TokenValidationParameters.ValidateAudience = true;
                jwt.TokenValidationParameters.ValidAudience = options.Audience;
                jwt.TokenValidationParameters.ValidateLifetime = true;
                jwt.TokenValidationParameters.RequireExpirationTime = true;
                jwt.TokenValidationParameters.ClockSkew = options.ClockSkew;
                jwt.TokenValidationParameters.NameClaimType = "client_id";
            });

        // Chaining here means the JwtBearer setup always comes with the scope policies and the
        // tenant context.
        return services.AddBranchTenantAuthorization();
    }

    /// <summary>
    /// Registers the scope policies and the per-request tenant context.
    /// Separate from AddBranchApiAuth so callers bring their own bearer scheme.
    /// </summary>
    public static IServiceCollection AddBranchTenantAuthorization(this IServiceCollection services) {
        ArgumentNullException.ThrowIfNull(services);

        services.AddAuthorization();
        // Added after AddAuthorization, so it is the last IAuthorizationPolicyProvider
        // registration and the one that is resolved.
        services.AddSingleton<IAuthorizationPolicyProvider, ScopePolicyProvider>();
        // TryAddEnumerable keeps the handler from being registered twice when this method is
        // called more than once; TryAddScoped below likewise leaves an existing ITenantContext
        // registration in place.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAuthorizationHandler, ScopeRequirementHandler>());

        services.AddHttpContextAccessor();
        services.TryAddScoped<ITenantContext, ClaimsTenantContext>();

        return services;
    }
}

/// <summary>A token that carries the required scope as a space-delimited "scope" claim.</summary>
public sealed class ScopeRequirement : IAuthorizationRequirement {
    public ScopeRequirement(string scope) {
        Scope = scope;
    }

    public string Scope { get; }
}

public sealed class ScopeRequirementHandler : AuthorizationHandler<ScopeRequirement> {
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, ScopeRequirement requirement) {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(requirement);

        // Each scope claim may hold several space-separated values, so a token with "orders.read
        // orders.write" yields two scopes; matching is ordinal, so "Orders.Read" would not satisfy
        // "orders.read".
        var scopes = context.User.FindAll("scope")
            .SelectMany(c => c.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        // Both the scope and TenantClaims.TryGet must pass; otherwise the handler neither succeeds
        // nor fails, leaving the requirement unmet unless another handler satisfies it.
        if (scopes.Contains(requirement.Scope, StringComparer.Ordinal)
            && TenantClaims.TryGet(context.User, out _, out _)) {
            context.Succeed(requirement);
        }

        return Task.CompletedTask;
    }
}
