using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// The Set members return nothing and store what they are given, so their effect shows only on
    /// later calls to the same instance.
    /// </summary>
    public interface IZaldafenService
    {
#if CANNOT_COMPILE // nobody implements or calls it
        List<ReceiptQueryDTO> SearchSprayingReceipts(string externalOrderId, string skuId = null,
            PageInfo PageInfo = null);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        List<object> SearchSprayingReceiptHistories(string receiptId, string skuId);
#endif
        void UpdateLotAttribute(string receiptId, string skuId, List<SkuSprayingInfo> skuLot);
        string CreateReceivingQc(string receiptId);
        List<object> SearchQcOrder(string externalReceiptId, string vendorId, string skuId);
        List<object> ReceiptQcInfo(string receiptId, string skuId);

        bool CheckHasTaskAssignRule(SearchParameters searchParameters);

        void SetCondition(QueryModel search);
        List<ShippingOrderStockupDTO> SearchStockupOrderInfo(string externalOrderId, List<string> shippingOrderTypes,List<string> transportModeIds, string CustomerId,  bool Issort = false, string lpnId = null, bool hasTaskAssignRule = true);
        List<InvCountQueryDTOEX> GetInvCountTaskByUser();
        void SetNewTask(bool newbol = false);

        void SetInvcountTaskParam(string invcountDetailType, string invcountId);
        /// <summary>
        /// Both properties are settable, so callers can change them between calls on the same
        /// instance.
        /// </summary>
        bool IsUseUserAuth { get; set; }
        UserLisenseOption UserLisenseOption { get; set; }
        void SetHasTaskAssignRule(bool hasTaskAssignRule);

        void SetUdfSetting(UDFSettingDTO udfSetting);
        /// <summary>
        /// Returns nothing, so any filtering can only happen by changing the list passed in.
        /// </summary>
        void FilterNoPutawayDetail(List<VReceiptListQueryDTO> receiptListQueryDTO);

        /// <summary>
        /// minReceiptStatus is an int and pageInfo has no default here, unlike
        /// SearchSprayingReceipts.
        /// </summary>
        List<ReceiptQueryDTO> GetReceiptQueryDTOList(string receiptId, string externalReceiptId, string receiptType, List<string> skuIds,
           int minReceiptStatus, PageInfo pageInfo);

        void SetSortField(string sortField);
    }
}
