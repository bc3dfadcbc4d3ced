using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;


namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 结算单收货服务接口
    /// </summary>
    public interface IStatementReceiptService
    {
        /// <summary>
        /// 搜索结算单收货信息
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<BillingStatementReceiptQueryDTO> Search(SearchParameters seachParameters);

        /// <summary>
        /// 收货
        /// </summary>
        /// <param name="dto"></param>
        void Recipient(BillingStatementReceiptEditDTO dto);

        /// <summary>
        /// 取消收货
        /// </summary>
        /// <param name="receiptGuids"></param>
        /// <returns></returns>
        List<SyncResult> Cancel(List<string> receiptGuids);


        /// <summary>
        /// 根据结算单取消
        /// </summary>
        /// <param name="statementId"></param>
        void Cancel(string statementId);

        /// <summary>
        /// Takes the receipt edit DTO but returns nothing.
        /// </summary>
        void PaySearch(BillingStatementReceiptEditDTO dto);
    }
}
