/*
 * Gives static access to the application's AutoMapper IMapper and a pass-through to the Extend
 * helper in the DTO assembly.
 */
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Quantum.Framework;

namespace SCM.WMS7.Service
{
    public class WmsAutoMapper
    {
        /// <summary>
        /// Resolved from the root service provider on every read, and throws if IMapper is not
        /// registered.
        /// </summary>
        public static IMapper Mapper => QuantumContexts.Context.RootServiceProvider.GetRequiredService<IMapper>();

        /// <summary>
        /// Copies the properties of extend onto source and returns source
        /// (SCM.WMS7.DTO.AutoMapper.Extend).
        /// </summary>
        public static TSource Extend<TSource, TExtend>(TSource source, TExtend extend, string prefix = null, bool isNullSet = false, string ePrefix = null, params string[] fields)
        {
            return SCM.WMS7.DTO.AutoMapper.Extend(source, extend, prefix, isNullSet, ePrefix, fields);
        }
    }
}
