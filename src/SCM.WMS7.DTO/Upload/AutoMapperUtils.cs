namespace SCM.WMS7.DTO.Upload
{
    public static class AutoMapperUtils
    {
        /// <summary>Copies the same-named properties of source onto target (see SCM.WMS7.DTO.AutoMapper.Extend) and returns target.</summary>
        public static TTarget Extend<TTarget, TSource>(TTarget target, TSource source)
        {
            return global::SCM.WMS7.DTO.AutoMapper.Extend(target, source);
        }
    }
}
