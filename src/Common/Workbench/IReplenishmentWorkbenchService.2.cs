/*
 * Replenishment workbench service extending IWorkbenchService: GetAll and GetReplenishments read
 * replenishment workbench tasks, the latter filtered by location group, SKU, target location and
 * optional status and query models; Launch and Callout each take a location group, and Confirm
 * takes a decimal task quantity.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Workbench;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench
{
    /// <summary>
    /// 补货工作台服务
    /// </summary>
    public interface IReplenishmentWorkbenchService : IWorkbenchService
    {
        List<ReplenishmentWorkbenchTask> GetAll(params ReplenishmentWorkbenchStatus[] status);

        List<ReplenishmentWorkbenchTask> GetReplenishments(string locGroup, string skuId, string toLoc,
            ReplenishmentWorkbenchStatus[] status = null, QueryModel toLocConditions = null, QueryModel queryModel = null);
        /// <summary>
        /// 直接启动补货
        /// </summary>
        void Launch(string locGroup);

        /// <summary>
        /// 启动补货Callout
        /// </summary>
        void Callout(string locGroup);

        /// <summary>
        /// 确认补货
        /// </summary>
        void Confirm(decimal repTaskQty);
    }
}
