/*
 * Extends the workbench service for putaway task details. Launch starts the workbench. GetAll and
 * GetPutawayTaskDeatils list PutawayTaskDetailWorkbenchTask rows under optional statuses and query
 * models. Confirm takes no arguments, while SetProcessData supplies the quantities to process.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench
{
    public interface IPutawayTaskDetailWorkbenchService : IWorkbenchService
    {
        void Launch();

        List<PutawayTaskDetailWorkbenchTask> GetAll(QueryModel filter = null, params PutawayWorkbenchStatus[] putawayWorkbenchStatuses);

        /// <summary>
        /// 上架本次确认
        /// </summary>
        void Confirm();

        /// <summary>
        /// Maps each putaway_task_detail to a decimal quantity; as dictionary keys, each detail
        /// appears at most once.
        /// </summary>
        void SetProcessData(Dictionary<putaway_task_detail, decimal> processData);

        /// <summary>
        /// 查询上架任务明细
        /// </summary>
        /// <param name="locGroup"></param>
        /// <param name="skuId"></param>
        /// <param name="loc"></param>
        /// <param name="status"></param>
        /// <param name="toLocConditions">toLoc条件</param>
        /// <param name="queryModel">上架任务明细条件</param>
        /// <returns></returns>
        List<PutawayTaskDetailWorkbenchTask> GetPutawayTaskDeatils(string locGroup, string skuId, string loc, PutawayWorkbenchStatus[] status = null, QueryModel toLocConditions = null, QueryModel queryModel = null);
    }
}
