using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.DTO.Config
{
    public static class DbContextUtility
    {
        /// <summary>The database context factory of the current work context's scope; null outside one.</summary>
        public static IDbContextFactory Resolve
        {
            get
            {
                var work = global::Quantum.Framework.QuantumContexts.Context.CurrentWorkContext;
                return work == null ? null : work.Resolve<IDbContextFactory>();
            }
        }
    }
}
