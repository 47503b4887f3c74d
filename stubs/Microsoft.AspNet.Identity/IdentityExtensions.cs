// Stand-in for ASP.NET Identity 2 (Microsoft.AspNet.Identity, not served on NuGet here):
// only the members the program calls.
using System;
using System.Security.Claims;
using System.Security.Principal;

namespace Microsoft.AspNet.Identity
{
    public static class IdentityExtensions
    {
        // The user id is the principal's NameIdentifier claim, converted to T.
        public static T GetUserId<T>(this IIdentity identity) where T : IConvertible
        {
            var valor = (identity as ClaimsIdentity)?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            return valor == null ? default(T) : (T)Convert.ChangeType(valor, typeof(T));
        }
    }
}
