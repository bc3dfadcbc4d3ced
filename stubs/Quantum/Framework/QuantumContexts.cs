// Stand-in for the maker's framework (Quantum.Framework.QuantumContexts), which can't be had: `QuantumContexts.Context.X`
// for files that import only Quantum.Framework, forwarding to the class Context of the namespace
// Quantum.Framework.QuantumContexts (stubs/Quantum/Framework/QuantumContexts/Context.cs); a type and a namespace
// can't share the name Quantum.Framework.QuantumContexts, so this one is in the global namespace.
using System;
using System.Threading;

/// <summary>The spelling QuantumContexts.Context (see the file header).</summary>
public static class QuantumContexts
{
    public static class Context
    {
        public static global::System.IServiceProvider RootServiceProvider
        {
            get { return Quantum.Framework.QuantumContexts.Context.RootServiceProvider; }
            set { Quantum.Framework.QuantumContexts.Context.RootServiceProvider = value; }
        }

        public static Quantum.Framework.IWmsWorkContext CurrentWorkContext
        {
            get { return Quantum.Framework.QuantumContexts.Context.CurrentWorkContext; }
            set { Quantum.Framework.QuantumContexts.Context.CurrentWorkContext = value; }
        }

        public static global::System.IServiceProvider ScopedServiceProvider => Quantum.Framework.QuantumContexts.Context.ScopedServiceProvider;

        public static T GetCurrentWorkContxt<T>() where T : class, Quantum.Framework.IWorkContext
        {
            return Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<T>();
        }

        public static Quantum.Framework.IWorkContextScope CreateScopeWithWorkContextForNewTask()
        {
            return Quantum.Framework.QuantumContexts.Context.CreateScopeWithWorkContextForNewTask();
        }
    }
}
