/*
 * Putaway task detail workbench service extending IWorkbenchService: Launch starts it, GetAll and
 * GetPutawayTaskDeatils read workbench tasks by status, location group, SKU and location,
 * SetProcessData supplies values per task detail, and Confirm takes no arguments.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench
{
    /// <summary>
    /// 补货工作台服务
    /// </summary>
    public interface IPutawayTaskDetailWorkbenchService : IWorkbenchService
    {
        /// <summary>
        /// 启动补
        /// </summary>
        void Launch();

        /// <summary>
        /// The filter defaults to null and statuses are params, so calling with no statuses passes
        /// an empty array.
        /// </summary>
        List<PutawayTaskDetailWorkbenchTask> GetAll(QueryModel filter = null, params PutawayWorkbenchStatus[] putawayWorkbenchStatuses);

        /// <summary>
        /// 确认补货
        /// </summary>
        void Confirm();

        /// <summary>
        /// Keys are putaway_task_detail records, each paired with a decimal value.
        /// </summary>
        void SetProcessData(Dictionary<putaway_task_detail, decimal> processData);

        List<PutawayTaskDetailWorkbenchTask> GetPutawayTaskDeatils(string locGroup, string skuId, string loc,
            PutawayWorkbenchStatus[] status = null, QueryModel toLocConditions = null, QueryModel queryModel = null);
    }
}
