/*
 * Commits the given EF Core transaction, then reads the current work context and passes a scoped
 * task to ScopedTask.Run. The commit runs first, so the scoped task starts only after it succeeds.
 */
using SCM.WMS7.DTO;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.Framework.QuantumContexts;

namespace SCM.WMS7.Service
{
    public static class IDbContextTransactionExtensions
    {
        /// <summary>
        /// 提交事务，发送消息
        /// </summary>
        /// <param name="tran"></param>
        public static void CommitAndSendMessage(this IDbContextTransaction tran)
        {
            tran.Commit();
            IWmsWorkContext context = Context.CurrentWorkContext;
            ScopedTask.Run((IWmsWorkContext workContext) =>
            {
            });
        }
    }
}
