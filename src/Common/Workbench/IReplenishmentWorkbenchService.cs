/*
 * Extends the workbench service for replenishment tasks. Tasks are listed by status, or searched
 * by location group, SKU and destination location with optional query models. Launch and Callout
 * each take a location group.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Workbench;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench
{
    /// <summary>
    /// 补货工作台服务
    /// 订单存的是储位组代码。
    /// </summary>
    public interface IReplenishmentWorkbenchService : IWorkbenchService
    {
        List<ReplenishmentWorkbenchTask> GetAll(params ReplenishmentWorkbenchStatus[] status);
        List<ReplenishmentWorkbenchTask> GetReplenishments(string locGroup, string skuId, string toLoc, ReplenishmentWorkbenchStatus[] status = null, QueryModel toLocConditions = null, QueryModel queryModel = null);

        /// <summary>
        /// 启动
        /// </summary>
        void Launch(string locGroup);
        /// <summary>
        /// 完结
        /// </summary>
        void Callout(string locGroup);

        /// <summary>
        /// Takes only a decimal replenishment task quantity and no task identity.
        /// </summary>
        void Confirm(decimal repTaskQty);
    }
}
