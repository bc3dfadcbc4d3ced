using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.DTO.Enum.WebWork
{
    /// <summary>
    /// The database contexts of the running flow (request or task): DBContext / DBQuery / DBRep are
    /// the scope's context (tracked, saved with the scope's work); DBQueryNoTracking is one
    /// read-only context per scope, on the same connection, that does not track what it reads.
    /// </summary>
    public static class EFProvider
    {
        private static readonly ConditionalWeakTable<IWmsWorkContext, scmwmsContext> noTracking = new ConditionalWeakTable<IWmsWorkContext, scmwmsContext>();

        private static IWmsWorkContext Current => WmsWorkContext.GetCurrent();

        public static scmwmsContext DBContext => Current.Resolve<scmwmsContext>();

        public static scmwmsContext DBQuery => DBContext;

        public static scmwmsContext DBRep => DBContext;

        public static scmwmsContext DBQueryNoTracking
        {
            get
            {
                var unity = Current;
                return noTracking.GetValue(unity, u =>
                {
                    var ctx = u.Resolve<scmwmsContext>().CloneUsingSameConnection();
                    ctx.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
                    return ctx;
                });
            }
        }
    }
}
