using Microsoft.EntityFrameworkCore;
using Quantum.Framework.Utility;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Transactions;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Subscriber;
using System.Linq;

namespace SCM.WMS7.Service
{
    public static class UnitOfWorkExtension
    {
        /// <summary>
        /// 循环中旧值影响到新值
        /// 由于初始化decimal类型为 0.00 在更新数据库时将decimal类型为 0.00 的值忽略，
        /// 后面产生的数据0.0000000000可以准确的获取到被忽略的值，从而产生不预期数据的错误,
        /// 该方法会逐个在EF上下文监视的实体里遍历，如果操作状态为添加修改或者删除的话，则将实体从EF监视中分离
        /// 特俗情况谨慎使用
        /// </summary>
        /// <param name="unitOfWork">EF事务对象</param>
        public static void Reset(this UnitOfWork<scmwmsContext> unitOfWork)
        {
            // Detached Added entries are dropped; Modified and Deleted ones stop being saved, and
            // their entities are no longer tracked. ToArray takes a snapshot, because detaching
            // changes the tracker while it is being enumerated.
            foreach (var entry in unitOfWork.DataContext.ChangeTracker.Entries().ToArray())
            {
                if (entry.State == EntityState.Added || entry.State == EntityState.Modified || entry.State == EntityState.Deleted)
                {
                    entry.State = EntityState.Detached;
                }
            }
        }

        /// <summary>
        /// Hands the changed entities to the unit of work's subscribers (UnitOfWork.Notify), so
        /// they reach the change listeners once the next Commit has saved them.
        /// </summary>
        public static void Notify(UnitOfWork<scmwmsContext> unitOfWork, Quantum.Framework.IWmsWorkContext unity, System.Collections.Generic.List<object> entities)
        {
            unitOfWork.Notify(unity, entities);
        }

        /// <summary>
        /// 删除EF里的实体，重新加载数据库最新的值
        /// </summary>
        /// <param name="unitOfWork">EF事务对象</param>
        public static void ResetAndReload(this UnitOfWork<scmwmsContext> unitOfWork)
        {
            // ToArray takes a snapshot, because Reload and detaching change the tracker while it
            // is being enumerated.
            foreach (var entry in unitOfWork.DataContext.ChangeTracker.Entries().ToArray())
            {
                if (entry.State == EntityState.Added || entry.State == EntityState.Deleted)
                {
                    entry.State = EntityState.Detached;
                }
                else if (entry.State == EntityState.Modified || entry.State == EntityState.Unchanged)
                {
                    // Marking Unchanged first means Reload overwrites local edits with database
                    // values.
                    entry.State = EntityState.Unchanged;
                    entry.Reload();
                }
            }
        }

        /// <summary>
        /// 定向EF事务重置
        /// historyList记录查询历史EF对象集合（该对象不会做实际的DB修改），然后用定向的对象做修改记录（如果可能已确认，则省下了遍历和状态非改动状态赋值）
        /// </summary>
        /// <typeparam name="T">泛型</typeparam>
        /// <param name="unitOfWork">EF事务对象</param>
        /// <param name="obj">需要进行状态重置的对象</param>
        public static void Reset<T>(this UnitOfWork<scmwmsContext> unitOfWork, T obj) where T : class
        {
            if (obj == null)
            {
                return;
            }

            var entry = unitOfWork.DataContext.Entry(obj);
            if (entry != null)
            {
                // Unchanged and Detached entities are left alone.
                if (entry.State == EntityState.Added || entry.State == EntityState.Modified || entry.State == EntityState.Deleted)
                {
                    entry.State = EntityState.Detached;
                }
            }
        }
    }
}
