// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx), which can't be had: declared from its uses in src/.

namespace Quantum.FrameWorkCore.EFEx
{
    using global::System;
    using global::Microsoft.EntityFrameworkCore;

    /// <summary>
    /// An IDbContextFactory that makes one TContext (its own configuration picks the database)
    /// on first use and disposes it with the factory.
    /// </summary>
    public class DbContextFactory<TContext> : IDbContextFactory where TContext : DbContext, new()
    {
        private TContext context;
        private bool disposed;

        public DbContextFactory()
        {
        }

        public DbContext GetDBContext()
        {
            if (disposed) throw new ObjectDisposedException(GetType().Name);
            return context ?? (context = new TContext());
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            context?.Dispose();
            context = null;
        }
    }
}
