/*
 * Gives access to the unit of work's data context and saves changes through it.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.DTO.Interface
{
    /// <summary>The warehouse database of the current unit of work.</summary>
    public class DbFactory : IDbFactory
    {
        private readonly UnitOfWork<scmwmsContext> unitOfWork;

        public DbFactory(UnitOfWork<scmwmsContext> unitOfWork)
        {
            this.unitOfWork = unitOfWork;
        }

        public scmwmsContext Context => unitOfWork.DataContext;

        public int SaveChanges<T>(T entity) where T : class
        {
            // Only a detached entity goes through Update, so it is tracked and written; an entity
            // that is already tracked keeps its own state, and a null entity only saves the
            // pending changes.
            if (entity != null && Context.Entry(entity).State == EntityState.Detached)
            {
                Context.Update(entity);
            }
            return Context.SaveChanges();
        }
    }
}
