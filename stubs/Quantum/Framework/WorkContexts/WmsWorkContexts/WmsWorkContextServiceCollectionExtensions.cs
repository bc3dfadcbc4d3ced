// Stand-in for the maker's framework (Quantum.Framework.WorkContexts.WmsWorkContexts), which can't be had:
// the registration of the WMS work context. Each container scope (each request) gets one WmsWorkContext;
// a start-up filter makes the request's context the current one (QuantumContexts.Context), starts the
// per-request values and takes the session id from the request (header "ssid", else cookie "ssid").
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Quantum.FrameWorkCore.UserSession;

namespace Quantum.Framework.WorkContexts.WmsWorkContexts
{
    public static class WmsWorkContextServiceCollectionExtensions
    {
        public const string SessionIdName = "ssid";

        public static IServiceCollection AddWmsWorkContext(this IServiceCollection services)
        {
            services.AddHttpContextAccessor();
            services.TryAddScoped<WmsWorkContext>(sp => new WmsWorkContext(sp));
            services.TryAddScoped<IWmsWorkContext>(sp => sp.GetRequiredService<WmsWorkContext>());
            services.TryAddScoped<IWorkContext>(sp => sp.GetRequiredService<WmsWorkContext>());
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IStartupFilter, WmsWorkContextStartupFilter>());
            return services;
        }
    }

    /// <summary>Puts the work-context middleware first in the pipeline and records the root provider.</summary>
    public class WmsWorkContextStartupFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
        {
            return app =>
            {
                QuantumContexts.Context.RootServiceProvider = app.ApplicationServices;
                app.Use(async (httpContext, nextMiddleware) =>
                {
                    PerRequestData.Clear();
                    var ssid = httpContext.Request.Headers[WmsWorkContextServiceCollectionExtensions.SessionIdName].ToString();
                    if (string.IsNullOrEmpty(ssid))
                        httpContext.Request.Cookies.TryGetValue(WmsWorkContextServiceCollectionExtensions.SessionIdName, out ssid);
                    UserContext.SetUserSessionID(string.IsNullOrEmpty(ssid) ? null : ssid);
                    var workContext = httpContext.RequestServices.GetService<IWmsWorkContext>();
                    using (QuantumContexts.Context.Use(workContext))
                        await nextMiddleware();
                });
                next(app);
            };
        }
    }
}
