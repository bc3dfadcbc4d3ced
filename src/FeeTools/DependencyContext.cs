using Quantum.Framework;

namespace SCM.WMS7.Service.FeeTools
{
    /// <summary>Services of the current work context, for field initializers that have no context at hand.</summary>
    public static class DependencyContext
    {
        /// <summary>T from the current work context (the work context itself when T is IWmsWorkContext); default when there is none.</summary>
        public static T Resolve<T>()
        {
            var unity = QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
            if (unity == null)
            {
                return default(T);
            }
            if (unity is T self)
            {
                return self;
            }
            return unity.Resolve<T>();
        }
    }
}
