/*
 * Supplies request code with the company and branch ids taken from the authenticated user's
 * claims. ClaimsTenantContext rereads the current user through IHttpContextAccessor on every
 * property access and parses it with TenantClaims.TryGet. IsAvailable lets callers test first,
 * while the id properties throw TenantUnavailableException instead.
 */
using Microsoft.AspNetCore.Http;
using System.Globalization;
using System.Security.Claims;
namespace Calravex.BranchAuth.AspNetCore;
public interface ITenantContext { bool IsAvailable { get; } int CompanyId { get; } int BranchId { get; } }

public sealed class TenantUnavailableException : InvalidOperationException
{
    public TenantUnavailableException() : base("No validated branch token with companyId and branchId claims is present.") {}
    public TenantUnavailableException(string message) : base(message) {}
    public TenantUnavailableException(string message, Exception innerException) : base(message, innerException) {}
}
public sealed class ClaimsTenantContext(IHttpContextAccessor accessor) : ITenantContext
{
    public bool IsAvailable => TenantClaims.TryGet(accessor.HttpContext?.User, out _, out _);
    /// <summary>
    /// CompanyId throws even when only branchId is unusable, because TryGet succeeds only if both
    /// claims parse.
    /// </summary>
    public int CompanyId => TenantClaims.TryGet(accessor.HttpContext?.User, out int companyId, out _) ? companyId : throw new TenantUnavailableException();
    public int BranchId => TenantClaims.TryGet(accessor.HttpContext?.User, out _, out int branchId) ? branchId : throw new TenantUnavailableException();
}

public static class TenantClaims
{
    public static bool TryGet(ClaimsPrincipal? user, out int companyId, out int branchId)
    {
        companyId = branchId = 0; if (user is null || user.Identity?.IsAuthenticated != true) { return false; }
        return TryReadSingle(user, "companyId", out companyId) && TryReadSingle(user, "branchId", out branchId);
    }
    private static bool TryReadSingle(ClaimsPrincipal user, string type, out int value)
    {
        // Take(2) is enough to tell a single claim from duplicates. Duplicates, any sign,
        // whitespace or separator (NumberStyles.None), and values of zero all fail, so "42" passes
        // but " 42", "+42" and "0" do not.
        value = 0; var claims = user.FindAll(type).Take(2).ToList();
        return claims.Count == 1 && int.TryParse(claims[0].Value, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value > 0;
    }
}
