using System.Reflection;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.DTO.Other
{
    /// <summary>
    /// Pairs the properties of <typeparamref name="T1"/> with those of <typeparamref name="T2"/>
    /// whose names are the same names written in another naming (see AutoMapper.MapName).
    /// </summary>
    public class NamedMethodMapping<T1, T2>
    {
        private readonly NamedMethod from;
        private readonly NamedMethod to;

        public NamedMethodMapping(NamedMethod from, NamedMethod to)
        {
            this.from = from;
            this.to = to;
        }

        /// <summary>The property of <typeparamref name="T2"/> that the property <paramref name="name"/> of <typeparamref name="T1"/> maps to; null when there is none.</summary>
        public PropertyInfo GetMapProperty(string name)
        {
            return typeof(T2).GetPropertyInfoFromCache(global::SCM.WMS7.DTO.AutoMapper.MapName(name, from, to));
        }
    }
}
