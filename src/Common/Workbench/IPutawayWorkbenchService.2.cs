/*
 * Putaway workbench service extending IWorkbenchService: GetAll lists receipt list rows by params
 * statuses, GetDetailHistories reads receipt detail history by location group with optional
 * location conditions, PartReturnLocation acts on one location group, and Complete confirms.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench
{
    public interface IPutawayWorkbenchService : IWorkbenchService
    {
        List<v_receipt_list> GetAll(params PutawayWorkbenchStatus[] status);

        /// <summary>
        /// 按货位组
        /// </summary>
        List<receipt_detail_history> GetDetailHistories(string locGroup, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel locConditions = null);

        /// <summary>
        /// 部分上架返回库位
        /// </summary>
        void PartReturnLocation(string locGroup);

        /// <summary>
        /// 确认信息
        /// </summary>
        void Complete();
    }
}
