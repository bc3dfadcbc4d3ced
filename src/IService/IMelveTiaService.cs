using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.MelveTia;
using SCM.WMS7.DTO.CustomsDeclaration.sydalio;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Api.Customization;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Queries and delivery-request workflow for the second retail customer, plus pick,
    /// auto-outbound and equipment write-off members.
    /// </summary>
    public interface IMelveTiaService
    {
        /// <summary>
        /// 查询入库单
        /// </summary>
        /// <param name="queryparamsters"></param>
        /// <param name="mercyType"></param>
        /// <returns></returns>
        List<VReceiptListQueryDTO> SearchReceipt(SearchParameters queryparamsters, string mercyType);

        /// <summary>
        /// 委外出库单
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        List<ShippingOrderQueryDTO> GetShippingOrdersByQuery(SearchParameters queryparameters, string where = null);

        /// <summary>
        /// 更新订单UDF 出库单汇总信息统一方法
        /// </summary>
        /// <param name="search"></param>
        void UpdateReceiptUDF(SearchParameters search);

        /// <summary>
        /// 采销合同搜索
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        List<PurchaseContractQueryDTO> SearchPurchaseContract(SearchParameters param);

        /// <summary>
        /// 创建送货申请
        /// </summary>
        /// <param name="cghtqdids"></param>
        /// <param name="sendQty"></param>
        /// <param name="sendDate"></param>
        /// <returns></returns>
        List<SyncResult> CreateDeliveryRequest(List<string> cghtqdids, decimal sendQty,DateTime sendDate);

        /// <summary>
        /// 搜索送货申请
        /// </summary>
        /// <returns></returns>
        List<DeliveryRequestQueryDTO> SearchDeliveryRequest(SearchParameters param);

        /// <summary>
        /// 编辑送货申请
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="sendQty"></param>
        /// <param name="sendDate"></param>
        void EditDeliveryRequest(string guid, decimal sendQty,DateTime sendDate);

        /// <summary>
        /// 删除送货申请
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<SyncResult> DeleteDeliveryRequest(List<string> ids);

        /// <summary>
        /// 审核送货申请
        /// </summary>
        /// <param name="ids"></param>
        List<SyncResult> AuditedDeliveryRequest(List<string> ids);

        /// <summary>
        /// 驳回送货申请
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="rejectedReason"></param>
        List<SyncResult> RejectedDeliveryRequest(List<string> ids, string rejectedReason);
        /// <summary>
        /// Stores the pick request on the instance. The optional target LPN, case, pack and unit
        /// stay null when they are not given.
        /// </summary>
        void SetPickBySkuParam(ShippingPickDetailQueryDTO pickSearchDto, LotAttributeDTO skuLot, decimal pickQty, string toLoc, string toLpnid = null, string toCaseid = null, string packId = null, string uomId = null);
        /// <summary>
        /// Takes no arguments, so it acts on the parameters stored by SetPickBySkuParam.
        /// </summary>
        WebApiResult PickBySku();

        /// <summary>
        /// 自动出库
        /// </summary>
        /// <param name="limitCount"></param>
        /// <param name="limitDays"></param>
        void AutoOutbound(int limitCount, int limitDays);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 查询器械核销单信息
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        List<TkShippingEquipmentDetailQueryDTO> SearchShippingEquipment(SearchParameters param);
#endif

        /// <summary>
        /// Saves the scanned equipment numbers carried on the query rows.
        /// </summary>
        void SaveScanEquipmentNo(List<TkShippingEquipmentDetailQueryDTO> data);

        /// <summary>
        /// Each old value (number, udf1, udf2) is paired with a new value of the same kind. Note
        /// that the parameter order differs between the udf2 and udf1 pairs.
        /// </summary>
        void ReplaceEquipmentNo(string equipmentNo,string equipmentUdf2,string newEquipmentNo,string newEquipmentUdf2,string equipmentUdf1,string newEquipmentUdf1);
    }
}
