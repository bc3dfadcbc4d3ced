// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx), which can't be had: the registration of the
// application's object mapper (WmsMapper) in the host's container.
namespace Quantum.FrameWorkCore.EFEx
{
    using global::System;
    using global::System.Linq;
    using global::AutoMapper;
    using global::Microsoft.Extensions.DependencyInjection;

    public static class WmsMapperServiceCollectionExtensions
    {
        /// <summary>
        /// Registers <see cref="WmsMapper"/> as the singleton IMapper (and its configuration), built from the
        /// AutoMapper profiles of the loaded SCM.* and FENLARIA.* assemblies.
        /// </summary>
        public static IServiceCollection AddWmsAutoMapper(this IServiceCollection services)
        {
            services.AddSingleton(sp =>
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => !a.IsDynamic && a.GetName().Name != null
                        && (a.GetName().Name.StartsWith("SCM.", StringComparison.Ordinal) || a.GetName().Name.StartsWith("FENLARIA.", StringComparison.Ordinal)))
                    .ToArray();
                return new MapperConfiguration(cfg => cfg.AddMaps(assemblies));
            });
            services.AddSingleton<IConfigurationProvider>(sp => sp.GetRequiredService<MapperConfiguration>());
            services.AddSingleton<IMapper>(sp => WmsMapper.Current = new WmsMapper(sp.GetRequiredService<MapperConfiguration>()));
            return services;
        }
    }
}
