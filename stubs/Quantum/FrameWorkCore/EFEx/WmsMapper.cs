// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx), which can't be had: the application's
// object mapper. Pairs that a profile of the application declares (CreateMap) map through AutoMapper as
// declared; every other pair is copied by property name (AutoMapperTool), as the framework's mapper did for
// the hundreds of entity/DTO pairs that no profile names.
namespace Quantum.FrameWorkCore.EFEx
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Linq.Expressions;
    using global::AutoMapper;
    using global::AutoMapper.Internal;
    using global::Microsoft.Extensions.DependencyInjection;

    public class WmsMapper : IMapper
    {
        private readonly IMapper declared;
        private readonly IGlobalConfiguration configuration;

        /// <summary>The mapper made by <see cref="WmsMapperServiceCollectionExtensions.AddWmsAutoMapper"/> (null before).</summary>
        public static WmsMapper Current { get; internal set; }

        public WmsMapper(MapperConfiguration configuration)
        {
            this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            this.declared = configuration.CreateMapper();
        }

        public IConfigurationProvider ConfigurationProvider => declared.ConfigurationProvider;

        /// <summary>Whether a profile declares the pair (or, for two collections, the pair of their elements).</summary>
        public bool IsDeclared(Type sourceType, Type destinationType)
        {
            if (sourceType == null || destinationType == null)
                return false;
            // A row loaded with lazy loading is a proxy of its entity: the entity's maps answer for it.
            if (typeof(global::Castle.DynamicProxy.IProxyTargetAccessor).IsAssignableFrom(sourceType))
                sourceType = sourceType.BaseType;
            if (configuration.FindTypeMapFor(sourceType, destinationType) != null)
                return true;
            var s = ElementType(sourceType);
            var d = ElementType(destinationType);
            return s != null && d != null && configuration.FindTypeMapFor(s, d) != null;
        }

        private static Type ElementType(Type type)
        {
            if (type == typeof(string))
                return null;
            if (type.IsArray)
                return type.GetElementType();
            var e = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return e?.GetGenericArguments()[0];
        }

        public TDestination Map<TDestination>(object source)
        {
            if (source == null)
                return default(TDestination);
            return (TDestination)Map(source, source.GetType(), typeof(TDestination));
        }

        public TDestination Map<TSource, TDestination>(TSource source)
        {
            if (source == null)
                return default(TDestination);
            return IsDeclared(source.GetType(), typeof(TDestination))
                ? declared.Map<TSource, TDestination>(source)
                : AutoMapperTool.Map<TSource, TDestination>(source);
        }

        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination)
        {
            if (source == null)
                return destination;
            return IsDeclared(source.GetType(), destination?.GetType() ?? typeof(TDestination))
                ? declared.Map(source, destination)
                : AutoMapperTool.Map(source, destination);
        }

        public object Map(object source, Type sourceType, Type destinationType)
        {
            if (source == null)
                return null;
            return IsDeclared(sourceType ?? source.GetType(), destinationType)
                ? declared.Map(source, sourceType ?? source.GetType(), destinationType)
                : AutoMapperTool.MapToType(source, destinationType);
        }

        public object Map(object source, object destination, Type sourceType, Type destinationType)
        {
            if (source == null)
                return destination;
            return IsDeclared(sourceType ?? source.GetType(), destinationType)
                ? declared.Map(source, destination, sourceType ?? source.GetType(), destinationType)
                : AutoMapperTool.MapToType(source, destinationType, destination);
        }

        // With options (items, before/after actions) only the declared maps can honour them: these go to AutoMapper.
        public TDestination Map<TDestination>(object source, Action<IMappingOperationOptions<object, TDestination>> opts)
            => declared.Map(source, opts);

        public TDestination Map<TSource, TDestination>(TSource source, Action<IMappingOperationOptions<TSource, TDestination>> opts)
            => declared.Map(source, opts);

        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination, Action<IMappingOperationOptions<TSource, TDestination>> opts)
            => declared.Map(source, destination, opts);

        public object Map(object source, Type sourceType, Type destinationType, Action<IMappingOperationOptions<object, object>> opts)
            => declared.Map(source, sourceType, destinationType, opts);

        public object Map(object source, object destination, Type sourceType, Type destinationType, Action<IMappingOperationOptions<object, object>> opts)
            => declared.Map(source, destination, sourceType, destinationType, opts);

        public IQueryable<TDestination> ProjectTo<TDestination>(IQueryable source, object parameters = null, params Expression<Func<TDestination, object>>[] membersToExpand)
            => declared.ProjectTo(source, parameters, membersToExpand);

        public IQueryable<TDestination> ProjectTo<TDestination>(IQueryable source, IDictionary<string, object> parameters, params string[] membersToExpand)
            => declared.ProjectTo<TDestination>(source, parameters, membersToExpand);

        public IQueryable ProjectTo(IQueryable source, Type destinationType, IDictionary<string, object> parameters = null, params string[] membersToExpand)
            => declared.ProjectTo(source, destinationType, parameters, membersToExpand);
    }
}
