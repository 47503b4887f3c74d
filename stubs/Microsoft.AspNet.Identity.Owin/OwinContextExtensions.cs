// Stand-in for ASP.NET Identity 2's OWIN part (Microsoft.AspNet.Identity.Owin, not served on NuGet here):
// GetUserManager<TManager>(), the manager registered for the request's OWIN context.
using Microsoft.Owin;

namespace Microsoft.AspNet.Identity.Owin
{
    public static class OwinContextExtensions
    {
        public static TManager GetUserManager<TManager>(this IOwinContext context)
        {
            // A null context throws NullReferenceException here; ASP.NET Identity throws
            // ArgumentNullException.
            return context.Get<TManager>();
        }
    }
}
