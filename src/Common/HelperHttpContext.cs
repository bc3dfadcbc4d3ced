/*
 * Gives static access to the current request's HttpContext by resolving IHttpContextAccessor from
 * the framework context's scoped service provider on each read.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common
{
    public static class HelperHttpContext
    {
        public static IServiceCollection serviceCollection;
        public static HttpContext Current => Quantum.Framework.QuantumContexts.Context.ScopedServiceProvider
                                            .GetRequiredService<IHttpContextAccessor>()
                                            .HttpContext;
    }
}
