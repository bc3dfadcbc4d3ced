// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.EFEx
{
    using global::System;
    using global::Microsoft.EntityFrameworkCore;

    internal static class AmbientDbContextFactory
    {
        /// <summary>The IDbContextFactory of the current work context's scope, or null outside one.</summary>
        internal static IDbContextFactory Current()
        {
            var work = global::Quantum.Framework.QuantumContexts.Context.CurrentWorkContext;
            return work == null ? null : work.Resolve<IDbContextFactory>();
        }
    }
}
