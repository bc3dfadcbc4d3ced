using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using System.Collections.Generic;
using Quantum.Applications;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.IService
{
    public interface IInvCountService
    {

        /// <summary>
        /// 撤销盘点红冲单
        /// </summary>
        /// <param name="invcountIds"></param>
        /// <returns></returns>
        List<SyncResult> RevokerBillingInvoice(List<string> invcountIds);


        /// <summary>
        /// 撤销编辑盘点单明细红冲
        /// </summary>
        /// <returns></returns>
        List<SyncResult> RevokerInvCountDetail();
        /// <summary>
        /// Stores parameters on the instance. RevokerInvCountDetail and GetInvByScanInfo take no
        /// arguments, so their input is not passed per call and depends on setters like this being
        /// called first.
        /// </summary>
        void SetParam(string invcountId, List<decimal> lineIds, string detailType);

        /// <summary>
        /// The other setter. Both must run on the same instance as the parameterless calls that
        /// follow.
        /// </summary>
        void SetInvCountParamOptions(InvCountParamOptions options);

        /// <summary>
        /// 手持扫描盘点单号 、库位
        /// </summary>
        InventoryDTO GetInvByScanInfo();

        /// <summary>
        /// 检查是否可以确认
        /// </summary>
        /// <param name="invCountId"></param>
        /// <returns></returns>
        bool CheckCanInvCountConfirm(string invCountId);

        /// <summary>
        /// 查询盘点单可盘点库存，并进行跳数，用于手持盘点
        /// </summary>
        /// <param name="invCountId"></param>
        /// <param name="searchParameters"></param>
        /// <param name="skipSetting"></param>
        /// <returns></returns>
        List<InvCountDetailQueryDTO> SearchInvCountDetails(string invCountId, SearchParameters searchParameters, GoSkipSetting skipSetting);
    }
}
