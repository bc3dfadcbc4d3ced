/*
 * Declares the review step for outbound orders: scanning SKU barcodes into cartons, one-key, batch
 * and automatic review, splitting cartons, cancelling review, weighing cartons and searching
 * carrier waybills. Several members carry an isWave flag, so the same calls cover a single
 * shipping order or a wave. Options arrive through SetReviewOptions, and results come back as
 * WebApiResult, SyncResult lists, edit DTOs or plain strings depending on the member.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    public interface IReviewService
    {
        /// <summary>
        /// 一键复核
        /// </summary>
        /// <param name="shippingorderid">出库单id</param>
        /// <param name="cartonno">箱号</param>
        /// <param name="cartonNo">箱唛号</param>
        /// <param name="uDFSettingDTO">UDF设置</param>
        /// <returns></returns>
        WebApiResult OnekeyReview(string shippingorderid, string cartonno, string cartonNo = null,UDFSettingDTO uDFSettingDTO =null);

        /// <summary>
        /// Cancellation is keyed by pack ids rather than by the shipping order id that the review
        /// methods take.
        /// </summary>
        WebApiResult CancelReview(List<string> packIds);

        /// <summary>
        /// 症状向上
        /// </summary>
        /// <param name="id">当前单据ID 出库id/波次id</param>
        /// <param name="typeid">OrderType 出库/波次</param>
        /// <param name="isWave">是否根据波次升级</param>
        void DiseaseUp(string id, string typeid, string isWave);

        /// <summary>
        /// 拆箱
        /// </summary>
        /// <param name="packingId">包装明细主键Id</param>
        /// <param name="cartonNo">箱号</param>
        /// <param name="newCartonNo">新箱号</param>
        /// <returns></returns>
        ShippingPackingDetailEditDTO SeparatePacking(string packingId, string cartonNo, string newCartonNo = null);

        /// <summary>
        /// isRefresh defaults to true and isWave to false.
        /// </summary>
        ShippingOrderEditDTO GetShippingOrderMulti(string id, bool isRefresh = true, bool isWave=false);

        /// <summary>
        /// Takes only a refresh flag, with no order or wave id.
        /// </summary>
        SumModel GetOrderPrintStatistics(bool isRefresh);

        ShippingOrderEditDTO GetShippingOrder(string id, bool isRefresh = true);

        /// <summary>
        /// 扫描商品条码
        /// </summary>
        /// <param name="shippingsOrderId"></param>
        /// <param name="shippingsOrderId"></param>
        /// <param name="shippingPackingId"></param>
        /// <param name="skuBarCode"></param>
        /// <param name="packingStatus"></param>
        /// <param name="reviewQty"></param>
        /// <param name="carTonNo"></param>
        /// <returns></returns>
        string ScanSkuBarCode(string shippingOrderId, string shippingPackingId, string cartonNo, string skuBarCode, ref string packingStatus, ref double reviewQty, decimal packqty = 1, ReviewSkuEntity skuEntity = null, string pickId = null, bool isWave = false,bool isSealingBox=false,string CartonType="");

        /// <summary>
        /// isCheckComplete and isCheckExec default to true and isWave to false, so a call with just
        /// orderId and toLoc keeps both checks on.
        /// </summary>
        ShippingOrderEditDTO ValidateShippingOrder(string orderId, string toLoc, bool isCheckComplete = true, bool isWave = false,bool isCheckExec =true);
        /// <summary>
        /// cartonno, CartonType and adviseCartonType default to empty strings, not null.
        /// </summary>
        ShippingPackingDetailEditDTO ExecSavePackDetail(string shippingOrderId, string cartonno = "", bool isWave = false, string CartonType = "", string adviseCartonType = "");
        void SetReviewOptions(ReviewOptions reviewOptions);
        /// <summary>
        /// 检查出库单的打印状态
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        string CheckShippingIsPrintByCarrier(string shippingOrderId);
        /// <summary>
        /// Wave-level save that takes only a wave id and returns nothing.
        /// </summary>
        void ExecSavePackOrderDataByWave(string waveid);
        /// <summary>
        /// BatchReview returns one WebApiResult for the whole list, while AutoReview below returns
        /// a list of SyncResult.
        /// </summary>
        WebApiResult BatchReview(List<string> shippingOrderIds);
        List<SyncResult> AutoReview(List<string> shippingOrderIds);
        List<CarrierWayBillEditDTO> SearchCarrierWayBill(SearchParameters search);
        SyncResult SowingWallTally(string receiptId);
        /// <summary>
        /// isCheck defaults to true and wh to null, so the warehouse config may be left out.
        /// </summary>
        string ScanCartonWeight(string packingId,string cartonNo, decimal cartonWeight, bool isCheck = true,WHConfigQueryDTO wh = null);
        /// <summary>
        /// 更新复核箱重量，并重新获取复核箱绑定面单
        /// </summary>
        /// <returns></returns>
        SyncResult UpdatePackingDetailWeightAndWayBill(ScanCartonWeightDto data);
    }
}
