// Stand-in for the maker's framework (Quantum.Framework.Core.StandardLib.WebUI.AttributeTool), which can't
// be had: the value converters (code to text) registered in the container.
namespace Quantum.Framework.Core.StandardLib.WebUI.AttributeTool
{
    using global::System;
    using global::Microsoft.Extensions.DependencyInjection;

    public static class ConvertValueRegister
    {
        /// <summary>
        /// The converter T from the current work context; outside one, from the root provider (a concrete T that
        /// is not registered is built with its constructor's arguments from that provider).
        /// </summary>
        public static T ResolveConvertValue<T>()
        {
            var context = global::Quantum.Framework.QuantumContexts.Context.CurrentWorkContext;
            if (context != null)
                return context.Resolve<T>();
            var root = global::Quantum.Framework.QuantumContexts.Context.RootServiceProvider
                       ?? throw new InvalidOperationException("No work context and no root service provider: the host has not started.");
            var service = root.GetService(typeof(T));
            if (service != null)
                return (T)service;
            if (typeof(T).IsClass && !typeof(T).IsAbstract)
                return (T)ActivatorUtilities.CreateInstance(root, typeof(T));
            throw new InvalidOperationException($"No converter is registered for {typeof(T).FullName}.");
        }
    }
}
