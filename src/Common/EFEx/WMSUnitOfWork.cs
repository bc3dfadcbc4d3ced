using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Subscriber;
using SCM.WMS7.Service.Common.Subscriber.OrderChange;
using Quantum.FrameWorkCore.Data.Pattern;
using System.Transactions;
using Quantum.Framework;
using SCM.WMS7.Model.Enum;
using SCM.Contract.Common.IService;
using MySqlConnector;
using Quantum.FrameWorkCore.Pagination;

namespace SCM.WMS7.Service.Common.EFEx
{
    public partial class WMSUnitOfWork:UnitOfWork<scmwmsContext>
    {
        IWmsWorkContext unity = UnityHelper.Instance.Resolve<IWmsWorkContext>();
        CrudRepositoryBase repo = null;
        OrderChangeSubscriber changeSubscriber = new OrderChangeSubscriber();

        /// <summary>
        /// History rows are inserted before the commit so they are saved in the same commit as the
        /// changes they describe; moving the insert after the commit would leave them unsaved.
        /// </summary>
        public void Commit()
        {
            InsertChangeHistories();
            this.Commit(true);
        }

        /// <summary>
        /// Drops the tracked changes and the collected change histories (before a rollback), so
        /// they are not saved by a later commit.
        /// </summary>
        public void Reset()
        {
            this.DataContext.ChangeTracker.Clear();
            changeSubscriber.Reset();
        }

        /// <summary>
        /// Adds the order change histories collected since the last commit to the context, so
        /// they are saved with it.
        /// </summary>
        private void InsertChangeHistories()
        {
            var histories = changeSubscriber.Histories;
            if (histories != null && histories.Count > 0)
            {
                this.DataContext.order_change_history.AddRange(histories);
            }
            changeSubscriber.Reset();
        }
    }
}
