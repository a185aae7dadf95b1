using Microsoft.AspNetCore.Http;
namespace Calravex.BranchAuth.AspNetCore;
/// <summary>
/// CompanyId and BranchId throw when IsAvailable is false, so callers should check it first.
/// </summary>
public interface ITenantContext { bool IsAvailable { get; } int CompanyId { get; } int BranchId { get; } }

public sealed class TenantUnavailableException : InvalidOperationException
{
    public TenantUnavailableException() : base("No validated branch token with companyId and branchId claims is present.") {}
    public TenantUnavailableException(string message) : base(message) {}
    public TenantUnavailableException(string message, Exception innerException) : base(message, innerException) {}
}
public sealed class ClaimsTenantContext(IHttpContextAccessor accessor) : ITenantContext
{
    /// <summary>
    /// Each property re-reads the current request's user, so values follow whichever request is in
    /// flight.
    /// </summary>
    public bool IsAvailable => TenantClaims.TryGet(accessor.HttpContext?.User, out _, out _);
    /// <summary>
    /// Throws rather than returning 0 when the claim is missing, duplicated or not a positive
    /// integer.
    /// </summary>
    public int CompanyId => TenantClaims.TryGet(accessor.HttpContext?.User, out int companyId, out _) ? companyId : throw new TenantUnavailableException();
    public int BranchId => TenantClaims.TryGet(accessor.HttpContext?.User, out _, out int branchId) ? branchId : throw new TenantUnavailableException();
}
