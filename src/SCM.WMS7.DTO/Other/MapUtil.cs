namespace SCM.WMS7.DTO.Other
{
    public static class MapUtil
    {
        /// <summary>Builds a new <typeparamref name="T"/> from the given objects, as <see cref="global::SCM.WMS7.DTO.AutoMapper.BuilderDTO{T}"/>.</summary>
        public static T BuilderDTO<T>(params object[] sources) where T : new()
        {
            return global::SCM.WMS7.DTO.AutoMapper.BuilderDTO<T>(sources);
        }
    }
}
