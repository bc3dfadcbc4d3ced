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

    public static class WmsWorkContextServiceCollectionExtensions
    {
        public const string SessionIdName = "ssid";

        public static IServiceCollection AddWmsWorkContext(this IServiceCollection services)
        {
            services.AddHttpContextAccessor();
            services.TryAddScoped<DefaultWmsWorkContext>(sp => new DefaultWmsWorkContext(sp));
            services.TryAddScoped<IWmsWorkContext>(sp => sp.GetRequiredService<DefaultWmsWorkContext>());
            services.TryAddScoped<IWorkContext>(sp => sp.GetRequiredService<DefaultWmsWorkContext>());
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IStartupFilter, WmsWorkContextStartupFilter>());
            // The framework's own services that the application asks for by interface.
            services.TryAddTransient<global::Quantum.Applications.Infrastructure.MatchConstraint.IMatchConstraint, global::Quantum.Applications.Infrastructure.MatchConstraint.DefaultMatchConstraint>();
            services.TryAddTransient<global::Quantum.Applications.Infrastructure.DataSourceProvide.IDataSourceProvide, global::Quantum.Applications.Infrastructure.DataSourceProvide.VInventoryDataSourceProvide>();
            return services;
        }
    }
}
