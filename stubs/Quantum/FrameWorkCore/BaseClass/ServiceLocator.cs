// Stand-in for the maker's framework (Quantum.FrameWorkCore.BaseClass), which can't be had: the HTTP
// request being served (through ASP.NET Core's IHttpContextAccessor; null outside a request).
namespace Quantum.FrameWorkCore.BaseClass
{
    using global::Microsoft.AspNetCore.Http;

    public static class ServiceLocator
    {
        public static HttpContext HttpContext
        {
            get
            {
                var root = global::Quantum.Framework.QuantumContexts.Context.RootServiceProvider;
                var accessor = root?.GetService(typeof(IHttpContextAccessor)) as IHttpContextAccessor;
                return accessor?.HttpContext;
            }
        }
    }
}
