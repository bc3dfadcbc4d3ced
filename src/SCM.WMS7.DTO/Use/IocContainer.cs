namespace SCM.WMS7.DTO.Use
{
    public static class IocContainer
    {
        /// <summary>T from the application's root container; default when it has none registered (or there is no container yet).</summary>
        public static T Resolve<T>()
        {
            var provider = global::Quantum.Framework.QuantumContexts.Context.RootServiceProvider;
            return provider == null ? default(T) : (T)provider.GetService(typeof(T));
        }
    }
}
