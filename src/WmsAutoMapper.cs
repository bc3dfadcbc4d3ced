using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Quantum.Framework;

namespace SCM.WMS7.Service
{
    public class WmsAutoMapper
    {
        /// <summary>
        /// Resolved from the root provider on every access, with no caching here.
        /// </summary>
        public static IMapper Mapper => QuantumContexts.Context.RootServiceProvider.GetRequiredService<IMapper>();
    }
}
