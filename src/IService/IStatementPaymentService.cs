using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;


namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 结算单付款服务接口
    /// </summary>
    public interface IStatementPaymentService
    {
        /// <summary>
        /// 搜索结算单付款信息
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<BillingStatementPaymentQueryDTO> Search(SearchParameters seachParameters);

        /// <summary>
        /// 付款
        /// </summary>
        /// <param name="dto"></param>
        void Payment(BillingStatementPaymentEditDTO dto);

        /// <summary>
        /// 取消付款
        /// </summary>
        /// <param name="receiptGuids"></param>
        /// <returns></returns>
        List<SyncResult> Cancel(List<string> receiptGuids);


        /// <summary>
        /// 根据结算单取消
        /// </summary>
        /// <param name="statementId"></param>
        void Cancel(string statementId);
    }
}
