using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Order review, packing and carton weighing for shipping orders.
    /// </summary>
    public interface IReviewService
    {
        /// <summary>
        /// 一键复核
        /// </summary>
        /// <param name="shippingorderid"></param>
        /// <param name="cartonno"></param>
        /// <param name="cartonNo"></param>
        /// <param name="uDFSettingDTO"></param>
        WebApiResult OnekeyReview(string shippingorderid, string cartonno, string cartonNo = null, UDFSettingDTO uDFSettingDTO = null);

        /// <summary>
        /// 取消复核
        /// </summary>
        /// <param name="packIds"></param>
        WebApiResult CancelReview(List<string> packIds);

        /// <summary>
        /// 装箱
        /// </summary>
        /// <param name="id"></param>
        /// <param name="typeid"></param>
        /// <param name="isWave"></param>
        void DiseaseUp(string id, string typeid, string isWave);

        /// <summary>
        /// 分拆箱
        /// </summary>
        /// <param name="packingId">订单ID</param>
        /// <param name="cartonNo">原始箱号</param>
        /// <param name="newCartonNo">拆分后的箱号</param>
        /// <returns></returns>
        ShippingPackingDetailEditDTO SeparatePacking(string packingId, string cartonNo, string newCartonNo = null);

        /// <summary>
        /// 根据分享的出货单号获取
        /// </summary>
        /// <param name="id"></param>
        /// <param name="isRefresh">是否需要刷新验货数量</param>
        /// <param name="isWave">是否波次执行</param>
        /// <returns></returns>
        ShippingOrderEditDTO GetShippingOrderMulti(string id, bool isRefresh = true, bool isWave = false);

        /// <summary>
        /// isRefresh is passed through as a flag; returns a summary model.
        /// </summary>
        SumModel GetOrderPrintStatistics(bool isRefresh);

        /// <summary>
        /// isRefresh defaults to true.
        /// </summary>
        ShippingOrderEditDTO GetShippingOrder(string id, bool isRefresh = true);

        /// <summary>
        /// 复核SKU逻辑
        /// </summary>
        /// <param name="shippingOrderId">出货单Id</param>
        /// <param name="skuBarCode">复核Sku信息</param>
        ///  <param name="packqty">单笔复核数量</param>
        /// <param name="skuEntity">并排复核的数据</param>
        /// <param name="pickId">Vpickdetail中的guid</param>
        string ScanSkuBarCode(string shippingOrderId, string shippingPackingId, string cartonNo, string skuBarCode, ref string packingStatus, ref double reviewQty, decimal packqty = 1, ReviewSkuEntity skuEntity = null, string pickId = null, bool isWave = false, bool isSealingBox = false, string CartonType = "");

        /// <summary>
        /// /验证是否可以复核
        /// </summary>
        /// <param name="orderId">出货单Id</param>
        /// <param name="isCheckComplete">是否验证订单复核状态</param>
        /// <returns></returns>
        ShippingOrderEditDTO ValidateShippingOrder(string orderId, string toLoc,bool isCheckComplete = true, bool isWave = false,bool isCheckExec=true);

        /// <summary>
        /// 出货单复核后，生成包装单
        /// </summary>
        /// <param name="shippingOrderId">出货单Id</param>
        /// <returns></returns>
        ShippingPackingDetailEditDTO ExecSavePackDetail(string shippingOrderId, string cartonno = "", bool isWave = false, string CartonType = "",string adviseCartonType="");

        /// <summary>
        /// Sets review options used by later review calls.
        /// </summary>
        void SetReviewOptions(ReviewOptions reviewOptions);

        /// <summary>
        /// Takes a shipping order id and returns a string result.
        /// </summary>
        string CheckShippingIsPrintByCarrier(string shippingOrderId);

        /// <summary>
        /// Saves packing data for a whole wave in one call.
        /// </summary>
        void ExecSavePackOrderDataByWave(string waveid);

        /// <summary>
        /// Reviews several shipping orders together and returns one combined result.
        /// </summary>
        WebApiResult BatchReview(List<string> shippingOrderIds);

        /// <summary>
        /// Returns one SyncResult per outcome rather than a single combined result.
        /// </summary>
        List<SyncResult> AutoReview(List<string> shippingOrderIds);
        /// <summary>
        /// Queries carrier waybills with dynamic search parameters.
        /// </summary>
        List<SCM.WMS7.DTO.Edit.CarrierWayBillEditDTO> SearchCarrierWayBill(SearchParameters search);

        /// <summary>
        /// Takes a receipt id and returns one SyncResult.
        /// </summary>
        SyncResult SowingWallTally(string receiptId);

        /// <summary>
        /// isCheck defaults to true; wh is optional and may be null.
        /// </summary>
        string ScanCartonWeight(string packingId, string cartonNo, decimal cartonWeight, bool isCheck = true, WHConfigQueryDTO wh = null);

        /// <summary>
        /// Updates weight and waybill on the packing detail described by the DTO.
        /// </summary>
        SyncResult UpdatePackingDetailWeightAndWayBill(ScanCartonWeightDto data);
    }
}
