using Microsoft.AspNetCore.Http;
using System.Globalization;
using System.Security.Claims;

namespace Calravex.BranchAuth.AspNetCore;

public static class TenantClaims
{
    public static bool TryGet(ClaimsPrincipal? user, out int companyId, out int branchId)
    {
        companyId = branchId = 0; if (user is null || user.Identity?.IsAuthenticated != true) { return false; }
        // Both claims must be valid; on failure the out values are not guaranteed to be zero.
        return TryReadSingle(user, "companyId", out companyId) && TryReadSingle(user, "branchId", out branchId);
    }
    private static bool TryReadSingle(ClaimsPrincipal user, string type, out int value)
    {
        // Taking two is enough to tell a single claim from an ambiguous repeated one.
        value = 0; var claims = user.FindAll(type).Take(2).ToList();
        // NumberStyles.None rejects signs, spaces and separators, so "+5" or " 5" fail; zero is
        // also refused.
        return claims.Count == 1 && int.TryParse(claims[0].Value, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value > 0;
    }
}
