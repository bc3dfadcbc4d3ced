// Stand-in for the maker's framework (Quantum.Framework.WorkContexts.WmsWorkContexts), which can't be had:
// the registration of the WMS work context. Each container scope (each request) gets one DefaultWmsWorkContext;
// a start-up filter makes the request's context the current one (QuantumContexts.Context), starts the
// per-request values and takes the session id from the request (header "ssid", else cookie "ssid"); LogEx
// writes to the host's logger factory.
namespace Quantum.Framework.WorkContexts.WmsWorkContexts
{
    using global::System;
    using global::Microsoft.AspNetCore.Builder;
    using global::Microsoft.AspNetCore.Hosting;
    using global::Microsoft.AspNetCore.Http;
    using global::Microsoft.Extensions.DependencyInjection;
    using global::Microsoft.Extensions.DependencyInjection.Extensions;
    using global::Quantum.FrameWorkCore.UserSession;

    /// <summary>Puts the work-context middleware first in the pipeline and records the root provider.</summary>
    public class WmsWorkContextStartupFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
        {
            return app =>
            {
                QuantumContexts.Context.RootServiceProvider = app.ApplicationServices;
                global::Quantum.FrameWorkCore.Log.LogEx.LoggerFactory = app.ApplicationServices.GetService<global::Microsoft.Extensions.Logging.ILoggerFactory>();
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
