/*
 * Declares inventory count processing. Its members cover revoking invoices and count details,
 * setting parameters with or without skip options, and reading inventory from scan information.
 * They also check whether a count can be confirmed and search its details.
 */
using FENLARIA.WMS7.Service.Inv;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;
using System.ServiceModel;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Inv;


namespace SCM.WMS7.Service.IService
{

    public interface IInvCountService
    {
        // 外发开票 撤销开票
        List<SyncResult> RevokerBillingInvoice(List<string> invcountIds);
        /// <summary>
        /// Takes no arguments, so what it revokes comes from the service instance rather than from
        /// the call.
        /// </summary>
        List<SyncResult> RevokerInvCountDetail();

        /// <summary>
        ///  不支持设置 跳过的参数选项，如需设置请使用重载的方法<see cref="SetInvCountParamOptions(InvCountParamOptions)"/>
        /// </summary>
        void SetParam(string invcountId, List<decimal> lineIds, string detailType);

        /// <summary>
        /// 支持设置跳过的功能
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        void SetInvCountParamOptions(InvCountParamOptions options);


        /// <summary>
        /// Takes no arguments; its input comes from the service instance rather than from the call.
        /// </summary>
        InventoryDTO GetInvByScanInfo();

        /// <summary>
        /// Answers with a bool for a single count id.
        /// </summary>
        bool CheckCanInvCountConfirm(string invCountId);

        /// <summary>
        /// 查询盘点处理单明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<InvCountDetailQueryDTO> SearchInvCountDetails(string invCountId, SearchParameters searchParameters, GoSkipSetting skipSetting);
    }
}
