using System;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// AutoMapper's static form, Mapper.Map, as the services call it: it maps through the host's mapper
    /// (WmsAutoMapper.Mapper).
    /// </summary>
    public static class Mapper
    {
        public static TDestination Map<TDestination>(object source)
        {
            return WmsAutoMapper.Mapper.Map<TDestination>(source);
        }

        public static TDestination Map<TSource, TDestination>(TSource source)
        {
            return WmsAutoMapper.Mapper.Map<TSource, TDestination>(source);
        }

        public static TDestination Map<TSource, TDestination>(TSource source, TDestination destination)
        {
            return WmsAutoMapper.Mapper.Map(source, destination);
        }

        public static object Map(object source, Type sourceType, Type destinationType)
        {
            return WmsAutoMapper.Mapper.Map(source, sourceType, destinationType);
        }
    }
}
