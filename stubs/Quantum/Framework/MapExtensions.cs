// Stand-in for the maker's framework (Quantum.Framework), which can't be had: object mapping called on the
// object itself (x.Map<A, B>(), x.Map<B>(), x.Map(existing), x.MapTo(existing)). It maps through the
// application's mapper (WmsMapper: the pairs that a profile declares as declared, the others by property name).
namespace Quantum.Framework
{
    using global::Quantum.FrameWorkCore.EFEx;

    public static class MapExtensions
    {
        /// <summary>The host's mapper (made on first use from the root provider); null before the host has one.</summary>
        private static WmsMapper Mapper
        {
            get
            {
                if (WmsMapper.Current == null)
                    QuantumContexts.Context.RootServiceProvider?.GetService(typeof(global::AutoMapper.IMapper));
                return WmsMapper.Current;
            }
        }

        /// <summary>A new TDestination with the source's values.</summary>
        public static TDestination Map<TSource, TDestination>(this TSource source)
        {
            var mapper = Mapper;
            return mapper != null ? mapper.Map<TSource, TDestination>(source) : AutoMapperTool.Map<TSource, TDestination>(source);
        }

        /// <summary>Copies the source's values onto destination and returns it.</summary>
        public static TDestination Map<TSource, TDestination>(this TSource source, TDestination destination)
        {
            var mapper = Mapper;
            return mapper != null ? mapper.Map(source, destination) : AutoMapperTool.Map(source, destination);
        }

        /// <summary>Each item mapped to a new TDestination (an empty list for null).</summary>
        public static global::System.Collections.Generic.List<TDestination> Map<TSource, TDestination>(this global::System.Collections.Generic.IEnumerable<TSource> source)
        {
            var result = new global::System.Collections.Generic.List<TDestination>();
            if (source == null)
                return result;
            foreach (var item in source)
                result.Add(item == null ? default(TDestination) : Map<TSource, TDestination>(item));
            return result;
        }

        /// <summary>Copies the values of the source (whatever its type) onto destination and returns destination.</summary>
        public static TDestination Map<TDestination>(this object source, TDestination destination)
        {
            if (source == null)
                return destination;
            if (destination == null)
                return Map<TDestination>(source);
            return (TDestination)global::Quantum.FrameWorkCore.EFEx.AutoMapperTool.MapToType(source, destination.GetType(), destination);
        }

        /// <summary>A new TDestination with the values of the source (whatever its type).</summary>
        public static TDestination Map<TDestination>(this object source)
        {
            if (source == null)
                return default(TDestination);
            var mapper = Mapper;
            return mapper != null ? mapper.Map<TDestination>(source) : (TDestination)AutoMapperTool.MapToType(source, typeof(TDestination));
        }

        /// <summary>Same as <see cref="Map{TSource, TDestination}(TSource)"/>.</summary>
        public static TDestination MapTo<TSource, TDestination>(this TSource source)
        {
            return Map<TSource, TDestination>(source);
        }

        /// <summary>Same as <see cref="Map{TSource, TDestination}(TSource, TDestination)"/>.</summary>
        public static TDestination MapTo<TSource, TDestination>(this TSource source, TDestination destination)
        {
            return Map(source, destination);
        }

        /// <summary>Same as <see cref="Map{TDestination}(object)"/>.</summary>
        public static TDestination MapTo<TDestination>(this object source)
        {
            return Map<TDestination>(source);
        }

        /// <summary>As <see cref="MapTo{TSource, TDestination}(TSource)"/>; default(TDestination) when source is null.</summary>
        public static TDestination TryMapTo<TSource, TDestination>(this TSource source)
        {
            return source == null ? default(TDestination) : Map<TSource, TDestination>(source);
        }

        /// <summary>Same as <see cref="Map{TSource, TDestination}(TSource)"/> (lists map element by element).</summary>
        public static TDestination AutoMapper<TSource, TDestination>(this TSource source)
        {
            return Map<TSource, TDestination>(source);
        }

        /// <summary>Copies the values of the source onto destination (see <see cref="Map{TDestination}(object, TDestination)"/>).</summary>
        public static void AutoMapper<TDestination>(this object source, TDestination destination)
        {
            Map(source, destination);
        }

        /// <summary>Copies the values of a row onto a DTO by property name and returns the DTO.</summary>
        public static TDestination ToDTO<TDestination>(this object source, TDestination destination)
        {
            return Map(source, destination);
        }

        /// <summary>Copies the properties named in props from source onto the same-named properties of target and returns target.</summary>
        public static TDest MapModel<TSrc, TDest>(this TSrc source, TDest target, global::System.Collections.Generic.List<global::System.Reflection.PropertyInfo> props)
        {
            if (source == null || target == null || props == null)
                return target;
            foreach (var prop in props)
                target.SetValue(prop.Name, ((object)source).GetValue(prop.Name));
            return target;
        }
    }
}
