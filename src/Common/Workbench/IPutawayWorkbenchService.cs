using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench
{
    /// <summary>
    /// 上架工作台
    /// </summary>
    public interface IPutawayWorkbenchService : IWorkbenchService
    {
        /// <summary>
        /// Receipts on the workbench; passing no status returns them all.
        /// </summary>
        List<v_receipt_list> GetAll(params PutawayWorkbenchStatus[] status);

        /// <summary>
        /// 获取上架明细
        /// </summary>
        /// <param name="locGroup"></param>
        /// <param name="locConditions"></param>
        /// <returns></returns>
        List<receipt_detail_history> GetDetailHistories(string locGroup, QueryModel locConditions = null);

        /// <summary>
        /// 上架部分回退 以储位组为单位
        /// </summary>
        /// <param name="locGroup"></param>
        void PartReturnLocation(string locGroup);

        /// <summary>
        /// 版本上架完成.
        /// </summary>
        void Complete();
    }
}
