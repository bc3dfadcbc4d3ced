using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.ELLEREL;
using SCM.WMS7.DTO.CustomsDeclaration.OBTADEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Edit.OBTADEX;
using SCM.WMS7.DTO.InterFace.RENVERA;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.ShippingSign;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.CustomsDeclaration;
using SCM.WMS7.DTO.Query.CustomsDeclaration.OBTADEX;
using SCM.WMS7.DTO.Query.PadUse;
using SCM.WMS7.DTO.Query.OBTADEX;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for one client's operations: MES-driven move orders, receipt pre-inspection,
    /// document printing, order review and shipping queries. Most methods return untyped object
    /// lists, so callers depend on the shape the implementation builds.
    /// </summary>
    public interface IZGWLService
    {
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 出结入单
        /// </summary>
        /// <param name="mesOrderList">mes传输进来的移库单信息</param>
        List<object> GenerateMESMoveOrder(List<MESOrderDTO> mesOrderList);
#endif


        /// <summary>
        /// 出结入单调拨分配
        /// </summary>
        List<object> AllocateMESLockingOrder(List<string> orderIds);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 根据调拨单ID生成正常调拨单
        /// </summary>
        List<object> GenerateNormalMoveByMesMoveId(List<string> mesMoveIds);
#endif

        /// <summary>
        /// The receipt is looked up by external receipt id together with the vendor id, not by the
        /// internal receipt id.
        /// </summary>
        List<object> GetReceiptPreQcOrder(string externalReceiptId, string vendorId);

        string ReceiptQcCreate(string receiptId);

        List<object> ReceiptQcInfo(string receiptId, string skuId);


        /// <summary>
        /// All quantities and the skip flag arrive as strings, so parsing and range checks belong
        /// to the implementation, not the caller.
        /// </summary>
        string QcDetailConcessionSave(string id, string skuId, string goodQty, string damageQty, string isSkipQc, string damagereason, string remark, string concessionQty, string concessionReason);

        /// <summary>
        /// Keyed by inspection id plus SKU, while ReceiptQcInfo is keyed by receipt id plus SKU.
        /// </summary>
        List<object> ReceiptPreQcResult(string qcId, string skuId);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 打印单据
        /// </summary>
        List<object> GetZLCodeDatas(List<RfUdfPrintDTO> rfUdfs);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 引用打印
        /// </summary>
        List<object> GetOBTADEXCodeDatas(List<RfUdfPrintDTO> rfUdfs);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 打印引用
        /// </summary>
        List<object> GetSYCodeDatas(List<RfUdfPrintDTO> rfUdfs);
#endif

        /// <summary>
        /// 获取发运箱明细 为了打印发运箱明细做的
        /// </summary>
        object GetShippingContainerDetail(string SHIPPING_CONTAINER_ID, string LPN_NO, bool GroupBySkuVendor = false);

        /// <summary>
        /// 订单复核
        /// </summary>
        ShippingPackingDetailEditDTO ValidateOrderMulti(string id, bool isNotFilterPerson = false);

        /// <summary>
        /// 订单复核扫描商品
        /// </summary>
        ReviewSkuEntity ScanMultiSku(string orderId, string packingId, string cartonNo, string skuBarCode, string rQty);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 分批复核
        /// </summary>
        List<SyncResult> PartialReview(string shippingContainerId, decimal lineId, decimal reviewQty);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 波次查询
        /// </summary>
        /// <param name="sqlWhere">外部sql过滤条件</param>
        List<object> SearchWaves(SearchParameters param, string sqlWhere);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 发货单历史单据查询
        /// </summary>
        List<object> SearchShippingDetaiHistorys(SearchParameters param);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 批量出库签收
        /// </summary>
        void BatchShippingOrderSign(List<ShippingSignDetailDTO> shippingSignDetailDTOList);
#endif
    }
}
