using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.OBTADEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.ShippingSign;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Most members return List&lt;object&gt; or object, so the row shape is set by the
    /// implementation and not by this contract. Callers must not assume a DTO type. Quantities in
    /// QcDetailConcessionSave and ScanMultiSku arrive as strings, so they are parsed and
    /// range-checked by the implementation, not by the type system.
    /// </summary>
    public interface IZGWLService
    {
        /// <summary>
        /// 重置MES子工单，更新为单笔移库
        /// </summary>
        /// <param name="mesOrderList"></param>
        /// <returns></returns>
        List<object> GenerateMESMoveOrder(List<MESOrderDTO> mesOrderList);

        /// <summary>
        /// 正向工单下发自动出库并锁定
        /// </summary>
        /// <param name="orderIds"></param>
        /// <returns></returns>
        List<object> AllocateMESLockingOrder(List<string> orderIds);

        /// <summary>
        ///构建MES调拨优先单
        /// </summary>
        /// <param name="mesMoveIds"></param>
        /// <returns></returns>
        List<object> GenerateNormalMoveByMesMoveId(List<string> mesMoveIds);

        /// <summary>
        /// 查询待处理QC记录
        /// </summary>
        /// <param name="externalReceiptId"></param>
        /// <param name="vendorId"></param>
        /// <returns></returns>
        List<object> GetReceiptPreQcOrder(string externalReceiptId, string vendorId);

        /// <summary>
        /// 创建质检单
        /// </summary>
        /// <returns></returns>
        string ReceiptQcCreate(string receiptId);

        /// <summary>
        /// 查询质检单
        /// </summary>
        /// <returns></returns>
        List<object> ReceiptQcInfo(string receiptId, string skuId);

        /// <summary>
        /// 保存质检包材结果
        /// </summary>
        /// <returns></returns>
        string QcDetailConcessionSave(string id, string skuId, string goodQty, string damageQty, string isSkipQc, string damagereason, string remark, string concessionQty, string concessionReason);

        /// <summary>
        /// 查询质检结果
        /// </summary>
        /// <returns></returns>
        List<object> ReceiptPreQcResult(string qcId, string skuId);

        /// <summary>
        /// Takes the same RfUdfPrintDTO list as GetOBTADEXCodeDatas and GetSYCodeDatas, and the
        /// three have the same shape. Choose the one that matches the customer variant in use.
        /// </summary>
        List<object> GetZLCodeDatas(List<RfUdfPrintDTO> rfUdfs);

        /// <summary>
        /// 获取打码数据
        /// </summary>
        /// <returns></returns>
        List<object> GetOBTADEXCodeDatas(List<RfUdfPrintDTO> rfUdfs);

        /// <summary>
        /// Object is the same type as object, so this signature matches the two sibling methods
        /// above.
        /// </summary>
        List<Object> GetSYCodeDatas(List<RfUdfPrintDTO> rfUdfs);

        /// <summary>
        /// 托盘扫描查询
        /// </summary>
        /// <param name="SHIPPING_CONTAINER_ID"></param>
        /// <param name="LPN_NO"></param>
        /// <returns></returns>
        object GetShippingContainerDetail(string SHIPPING_CONTAINER_ID, string LPN_NO, bool GroupBySkuVendor = false);

        /// <summary>
        /// 复核单倒流
        /// </summary>
        /// <param name="id"></param>
        /// <param name="isNotFilterPerson"></param>
        /// <returns></returns>
        ShippingPackingDetailEditDTO ValidateOrderMulti(string id, bool isNotFilterPerson = false);

        /// <summary>
        /// 批量复核扫描
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="cartonNo"></param>
        /// <param name="skuBarCode"></param>
        /// <param name="rQty"></param>
        /// <returns></returns>
        ReviewSkuEntity ScanMultiSku(string orderId, string packingId, string cartonNo, string skuBarCode, string rQty);

        /// <summary>
        /// 发运扫描
        /// </summary>
        /// <param name="shippingContainerId"></param>
        /// <param name="reviewQty"></param>
        /// <returns></returns>
        List<SyncResult> PartialReview(string shippingContainerId, decimal lineId, decimal reviewQty);

        /// <summary>
        /// Filtering comes from two places: the structured SearchParameters and the separate
        /// sqlWhere string.
        /// </summary>
        List<object> SearchWaves(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters param, string sqlWhere);


        /// <summary>
        /// 信创改后查询发货单明细
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        List<object> SearchShippingDetaiHistorys(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters param);
        /// <summary>
        /// 批量发运签收
        /// </summary>
        /// <param name="shippingSignDetailDTOList"></param>
        void BatchShippingOrderSign(List<ShippingSignDetailDTO> shippingSignDetailDTOList);
    }

}
