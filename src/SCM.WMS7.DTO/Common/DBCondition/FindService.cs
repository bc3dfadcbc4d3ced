using Microsoft.Extensions.DependencyInjection;

namespace SCM.WMS7.DTO.Common.DBCondition
{
    /// <summary>Finds the service that stands behind a remote contract.</summary>
    public static class FindService
    {
        /// <summary>
        /// The service of contract <typeparamref name="T"/> reached over a basic HTTP binding at
        /// <paramref name="address"/>: the implementation registered for the contract in the
        /// application's container (the suite's services run in-process here).
        /// </summary>
        public static ServiceChannel<T> BasicHttpBinding<T>(string address) where T : class
        {
            var provider = global::Quantum.Framework.QuantumContexts.Context.ScopedServiceProvider;
            return new ServiceChannel<T>(provider.GetRequiredService<T>());
        }
    }
}
