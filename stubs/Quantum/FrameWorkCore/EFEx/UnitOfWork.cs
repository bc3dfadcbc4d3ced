// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx), which can't be had: declared from its uses in src/.
using System;
using Microsoft.EntityFrameworkCore;

namespace Quantum.FrameWorkCore.EFEx
{
    /// <summary>
    /// The unit of work of a scope over the context that the scope's IDbContextFactory gives
    /// (the same one the repositories use). Commit saves every tracked change and ends the
    /// transaction: an open one (begun through a repository or by a SQL command batch) is
    /// committed; otherwise Commit(true) saves inside a transaction of its own. When saving
    /// fails the transaction is rolled back and the error goes to the caller.
    /// </summary>
    public class UnitOfWork<TContext> where TContext : DbContext
    {
        private readonly IDbContextFactory factory;
        private TContext context;

        protected UnitOfWork()
        {
        }

        public UnitOfWork(IDbContextFactory factory)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <summary>The context of the unit of work.</summary>
        public TContext DataContext
        {
            get
            {
                if (context == null && factory != null)
                {
                    var ctx = factory.GetDBContext();
                    if (ctx != null && !(ctx is TContext))
                    {
                        throw new InvalidOperationException($"The DbContext factory gives a {ctx.GetType().Name}, not a {typeof(TContext).Name}.");
                    }
                    context = (TContext)ctx;
                }
                if (context == null)
                {
                    throw new InvalidOperationException("The unit of work has no DbContext: its IDbContextFactory gave none.");
                }
                return context;
            }
        }

        public TContext GetDBContext()
        {
            return DataContext;
        }

        /// <summary>Saves the tracked changes inside a transaction and ends it.</summary>
        public virtual void Commit()
        {
            Commit(true);
        }

        /// <summary>
        /// Saves the tracked changes and ends the open transaction. With isUseTransaction and no
        /// open transaction, the save runs in a transaction of its own; without, SaveChanges runs
        /// alone (EF Core still writes one SaveChanges atomically).
        /// </summary>
        public void Commit(bool isUseTransaction)
        {
            var db = DataContext.Database;
            var tx = db.CurrentTransaction;
            if (tx == null && isUseTransaction)
            {
                tx = db.BeginTransaction();
            }
            try
            {
                DataContext.SaveChanges();
                tx?.Commit();
            }
            catch
            {
                try
                {
                    tx?.Rollback();
                }
                catch (InvalidOperationException)
                {
                    // The connection was already lost; the server rolls the transaction back.
                }
                throw;
            }
            finally
            {
                tx?.Dispose();
            }
        }

        /// <summary>Writes the tracked changes now, inside the open transaction if there is one.</summary>
        public int SaveChanges()
        {
            return DataContext.SaveChanges();
        }

        /// <summary>Runs SQL now (EF style {0} places), inside the open transaction if there is one.</summary>
        public int ExecuteSqlCommand(string sql, params object[] parameters)
        {
            return RepositoryCore.Execute(DataContext, sql, parameters);
        }

        /// <summary>A repository of T over the context of this unit of work.</summary>
        public CrudRepository<T> Repository<T>() where T : class
        {
            return new CrudRepository<T>(DataContext);
        }
    }
}
