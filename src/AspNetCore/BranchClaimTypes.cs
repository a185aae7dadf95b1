/*
 * Claim type names for tenant and scope checks; TenantClaims reads the same companyId and branchId
 * strings as literals.
 */
namespace Calravex.BranchAuth.AspNetCore;

public static class BranchClaimTypes
{
    public const string CompanyId = "companyId";
    public const string BranchId = "branchId";
    public const string Scope = "scope";
    public const string ClientId = "client_id";
}
