// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFExd.Dapper.Extensions), which can't be had: the
// expression-based queries and batch insert of a service's "Dapper" connection (service.NewDapperSqlConnectionEx(mode)).
// It lives in src/ because it works on the project's own context (scmwmsContext, through the flow's
// UnitOfWork<scmwmsContext>), which the separately built stubs cannot see. There is one database per warehouse, so
// every select mode reads the same one.
using System;
using System.Collections.Generic;
using System.Linq;
using Expr = global::System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Model.Models;

namespace Quantum.FrameWorkCore.EFExd.Dapper.Extensions
{
    public class DapperSqlConnectionEx : IDisposable
    {
        private readonly scmwmsContext context;

        /// <summary>A connection over the context of the flow's unit of work (the context stays with the unit of work).</summary>
        public DapperSqlConnectionEx(scmwmsContext context)
        {
            this.context = context;
        }

        /// <summary>The rows of T the predicate selects (read only).</summary>
        public global::System.Threading.Tasks.Task<List<T>> FindListAsyncEx<T>(Expr.Expression<global::System.Func<T, bool>> predicate) where T : class
        {
            return context.Set<T>().AsNoTracking().Where(predicate).ToListAsync();
        }

        /// <summary>The rows of T the predicate selects, for the column <paramref name="column"/> (read only; the rows come
        /// back whole, the column among them).</summary>
        public global::System.Threading.Tasks.Task<List<T>> FindSelectedColumnsAsyncEx<T, TColumn>(Expr.Expression<global::System.Func<T, bool>> predicate, Expr.Expression<global::System.Func<T, TColumn>> column) where T : class
        {
            return context.Set<T>().AsNoTracking().Where(predicate).ToListAsync();
        }

        /// <summary>Inserts the rows and saves them at once.</summary>
        public async global::System.Threading.Tasks.Task BatchInsertAsyncEx<T>(List<T> rows) where T : class
        {
            if (rows == null || rows.Count == 0)
            {
                return;
            }
            context.Set<T>().AddRange(rows);
            await context.SaveChangesAsync();
        }

        public void Dispose()
        {
        }
    }
}
