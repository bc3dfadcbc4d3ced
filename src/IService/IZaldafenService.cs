using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IZaldafenService
    {

        #region 喷涂收货
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// skuId and PageInfo are optional filters.
        /// </summary>
        List<ReceiptQueryDTO> SearchSprayingReceipts(string externalOrderId, string skuId = null, PageInfo PageInfo = null);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        List<object> SearchSprayingReceiptHistories(string receiptId, string skuId);
#endif

        void UpdateLotAttribute(string receiptId, string skuId, List<SkuSprayingInfo> skuLot);

#if CANNOT_COMPILE // nobody implements or calls it
        string CreateReceivingQc(string receiptId);
#endif

        List<object> SearchQcOrder(string externalReceiptId, string vendorId, string skuId);

        List<object> ReceiptQcInfo(string receiptId, string skuId);
        #endregion

        bool CheckHasTaskAssignRule(SearchParameters searchParameters);
        /// <summary>
        /// Stores the query condition on the service for the searches that follow.
        /// </summary>
        public void SetCondition(QueryModel search);

        /// <summary>
        /// 查询交易单列表
        /// </summary>
        /// <param name="externalOrderId">外部订单号</param>
        /// <param name="shippingOrderTypes">出库订单类型集合</param>
        /// <param name="transportModeIds">运输方式集合</param>
        /// <returns></returns>
        List<ShippingOrderStockupDTO> SearchStockupOrderInfo(string externalOrderId, List<string> shippingOrderTypes, List<string> transportModeIds, string CustomerId, bool Issort = false, string lpnId = null, bool hasTaskAssignRule = true);

        #region 作业管理 - 复盘任务
        List<InvCountQueryDTOEX> GetInvCountTaskByUser();

        #endregion

        /// <summary>
        /// newbol defaults to false.
        /// </summary>
        void SetNewTask(bool newbol = false);

        void SetInvcountTaskParam(string invcountDetailType, string invcountId);

        public bool IsUseUserAuth { get; set; }

        public UserLisenseOption UserLisenseOption { get; set; }
        /// <summary>
        /// Setters that fix per-request state on the service, read by later query calls.
        /// </summary>
        void SetHasTaskAssignRule(bool hasTaskAssignRule);
        void SetUdfSetting(UDFSettingDTO udfSetting);

        /// <summary>
        /// 过滤入库详情是否完全上架
        /// </summary>
        /// <param name="receiptListQueryDTO"></param>
        void FilterNoPutawayDetail(List<VReceiptListQueryDTO> receiptListQueryDTO);

        /// <summary>
        /// minReceiptStatus is a lower bound, so receipts below that status are left out.
        /// </summary>
        List<ReceiptQueryDTO> GetReceiptQueryDTOList(string receiptId, string externalReceiptId, string receiptType, List<string> skuIds, int minReceiptStatus, PageInfo pageInfo);

        void SetSortField(string sortField);
    }
}
