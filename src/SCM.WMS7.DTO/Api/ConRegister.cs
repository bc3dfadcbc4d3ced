namespace SCM.WMS7.DTO.Api
{
    public static class ConRegister
    {
        /// <summary>The registered implementation of T in the work context of the running flow.</summary>
        public static T Resolve<T>()
        {
            var context = global::Quantum.Framework.QuantumContexts.Context.CurrentWorkContext
                          ?? throw new global::System.InvalidOperationException("There is no current work context to resolve " + typeof(T).FullName + " from.");
            return context.Resolve<T>();
        }
    }
}
