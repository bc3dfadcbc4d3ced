using Quantum.Framework.WebApp;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound.Inv;
using SCM.WMS7.DTO.Api;
using System.Collections.Generic;
using SCM.WMS7.Service.Common.EFEx;
namespace SCM.WMS7.Service.TaskPerformance.WavePickTask
{
    /// <summary>
    /// 波次单取消及处理数据
    /// </summary>
    public interface IWavePickTaskRelatedOrderProcess
    {
        /// <summary>
        /// Cancels the wave order data.
        /// </summary>
        void Cancel();

        /// <summary>
        /// Cancels the task.
        /// </summary>
        void CancelTask();
    }

    /// <summary>
    /// Subclasses supply both Cancel and CancelTask.
    /// </summary>
    public abstract class WavePickTaskRelatedOrderProcess : IWavePickTaskRelatedOrderProcess
    {
        /// <summary>
        /// The order ids that are processed.
        /// </summary>
        protected List<OrderIdInfo> processDataIds;

        /// <summary>
        /// Related order data shared with subclasses.
        /// </summary>
        protected ShippingOrderRelatedData relatedData;

        /// <summary>
        /// The unit of work shared with subclasses.
        /// </summary>
        protected UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        /// <summary>
        /// The request's order cache and unit of work (CancelWavePickTaskFactory makes the processes with the work
        /// context and the task lines).
        /// </summary>
        protected WavePickTaskRelatedOrderProcess(Quantum.Framework.IWmsWorkContext unity)
        {
            relatedData = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheShippingOrderRelatedData>();
            unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        public abstract void Cancel();

        public abstract void CancelTask();
    }
}
