/*
 * Resolves authorization policy names. Registered policies win; otherwise a dotted, scope-shaped
 * name gets a cached policy that requires a user authenticated by JWT bearer plus a
 * ScopeRequirement for that name.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Calravex.BranchAuth.AspNetCore;

public sealed partial class ScopePolicyProvider(IOptions<AuthorizationOptions> options) : DefaultAuthorizationPolicyProvider(options)
{
    private readonly ConcurrentDictionary<string, AuthorizationPolicy> _policies = new(StringComparer.Ordinal);
    public override async Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
    {
        AuthorizationPolicy? configured = await base.GetPolicyAsync(policyName).ConfigureAwait(false);
        if (configured is not null || !ScopeName().IsMatch(policyName)) { return configured; }
        return _policies.GetOrAdd(policyName, static scope => new AuthorizationPolicyBuilder(JwtBearerDefaults.AuthenticationScheme).RequireAuthenticatedUser().AddRequirements(new ScopeRequirement(scope)).Build());
    }
    /// <summary>
    /// The first segment allows no hyphens, and at least one dotted segment must follow, so
    /// orders.read-all matches but orders and read-all.x do not; \z also rejects a trailing
    /// newline.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_]+(\.[A-Za-z0-9_-]+)+\z", RegexOptions.CultureInvariant)]
    private static partial Regex ScopeName();
}
