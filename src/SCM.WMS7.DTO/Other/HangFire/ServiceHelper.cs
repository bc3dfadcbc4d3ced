namespace SCM.WMS7.DTO.Other.HangFire
{
    public static class ServiceHelper
    {
        /// <summary>The service T of the work context of the running flow.</summary>
        public static T GetService<T>()
        {
            var context = global::Quantum.Framework.QuantumContexts.Context.CurrentWorkContext
                          ?? throw new global::System.InvalidOperationException("There is no current work context to resolve " + typeof(T).FullName + " from.");
            return context.Resolve<T>();
        }
    }
}
