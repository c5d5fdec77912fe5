/*
 * Reads platform identity data from a ClaimsPrincipal by fixed claim type strings matched
 * case-insensitively. Numeric getters pass the one matching claim's string through ClaimValue<T>,
 * which returns null when the claim is absent or fails to convert. The OrDefault shortcuts turn
 * that null into a fallback. Role checks look for Role claims with the given names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace Syravex.Platform.Security;

public static class WfoClaimsExt
{
    #region Standard claim types
    public static int? WfoEmployeeID(this ClaimsPrincipal user)
    {
        return user.Claims.ClaimValue<int>("v_eid");
    }
    public static int? WfoEmployeeExternalID(this ClaimsPrincipal user)
    {
        return user.Claims.ClaimValue<int>("v_exid");
    }
    public static int? WfoRealEmployeeID(this ClaimsPrincipal user)
    {
        return user.Claims.ClaimValue<int>("v_reid");
    }
    public static string? WfoRealEmployeeName(this ClaimsPrincipal user)
    {
        return user.Claims.ClaimValue("v_rname");
    }
    public static int? WfoTenantID(this ClaimsPrincipal user)
    {
        return user.Claims.ClaimValue<int>("v_tid");
    }
    public static string? WfoToken(this ClaimsPrincipal user)
    {
        return user.Claims.ClaimValue("v_token");
    }
    public static string? WfoLanguageCode(this ClaimsPrincipal user)
    {
        return user.Claims.ClaimValue("v_lang");
    }
    public static string? WfoKeyID(this ClaimsPrincipal user)
    {
        return user.Claims.ClaimValue("v_key");
    }
    public static string? WfoKeyCreatedByTID(this ClaimsPrincipal user)
    {
        return user.Claims.ClaimValue("v_keyCreatedByTID");
    }
    public static string? WfoAuthMode(this ClaimsPrincipal user)
    {
        return user.Claims.ClaimValue("v_auth");
    }
    #endregion
    #region Shortcuts
    public static int WfoEmployeeIdOrDefault(this ClaimsPrincipal user, int def = 0)
    {
        return user.WfoEmployeeID().GetValueOrDefault(def);
    }
    public static int WfoEmployeeExternalIdOrDefault(this ClaimsPrincipal user, int def = 0)
    {
        return user.WfoEmployeeExternalID().GetValueOrDefault(def);
    }
    public static int WfoRealEmployeeIdOrDefault(this ClaimsPrincipal user, int def = 0)
    {
        return user.WfoRealEmployeeID().GetValueOrDefault(def);
    }
    public static int WfoTenantIdOrDefault(this ClaimsPrincipal user, int def = 0)
    {
        return user.WfoTenantID().GetValueOrDefault(def);
    }
    public static bool IsWfoEmployee(this ClaimsPrincipal user)
    {
        // True whenever the external ID claim exists and parses as an int, so a present but
        // non-numeric value counts as not an employee.
        return user.WfoEmployeeExternalID() != null;
    }
    public static bool IsWfoTenantRole(this ClaimsPrincipal user)
    {
        // A principal with the TMA role counts as tenant role even without a Tenant role claim.
        return user.HasRole("Tenant") || user.IsWfoTMA();
    }
    public static bool IsWfoSystemRole(this ClaimsPrincipal user)
    {
        return user.HasRole("System");
    }
    public static bool IsWfoSuperUser(this ClaimsPrincipal user)
    {
        return user.HasRole("SuperUser");
    }
    public static bool IsWfoTMA(this ClaimsPrincipal user)
    {
        return user.HasRole("TMA");
    }
    public static bool IsImpersonated(this ClaimsPrincipal user)
    {
        // Only presence is checked: both claim types must exist, whatever their values, and one
        // alone gives false.
        return user.HasAnyClaim("v_rname") && user.HasAnyClaim("v_reid");
    }
    public static int? WfoTenantIdOrNull(this ClaimsPrincipal user)
    {
        // -1 marks a missing or unparsable claim, so a claim really holding -1 also comes back
        // null. For example, "42" gives 42 and "abc" gives null.
        var tenantId = user.WfoTenantIdOrDefault(-1);
        if(tenantId != -1)
        {
            return tenantId;
        }
        return null;
    }
    public static bool HasRole(this ClaimsPrincipal user, string role)
    {
        return user.HasClaim(ClaimTypes.Role, role);
    }
    #endregion
    #region Internal
    public static bool HasAnyClaim(this ClaimsPrincipal user, string name)
    {
        // Matches on claim type only, ignoring case and value, across all identities of the
        // principal.
        return user.HasClaim(c => c.Type.Equals(name, StringComparison.OrdinalIgnoreCase));
    }
    #endregion
}

public static class ClaimExt
{
    public static string? ClaimValue(this IEnumerable<Claim> claims, string type)
    {
        // SingleOrDefault throws InvalidOperationException when two or more claims share the type,
        // and gives null when none does.
        return claims.SingleOrDefault(c => c.Type.Equals(type, StringComparison.OrdinalIgnoreCase))?.Value;
    }
    public static T? ClaimValue<T>(this IEnumerable<Claim> claims, string type) where T : struct
    {
        var value = claims.ClaimValue(type);
        // Stays null when the claim is missing or conversion throws.
        T? v = default;
        if(value != null)
        {
            try
            {
                // Any conversion exception is swallowed. For int, "12x" raises FormatException and
                // "99999999999" raises OverflowException, and both leave null.
                v = (T)Convert.ChangeType(value, typeof(T));
            }
            catch(Exception)
            {
            }
        }

        return v;
    }
}
