/*
 * Declares the service contract for several areas: receipt, shipping-order and purchase-contract
 * searches, delivery-request tasks (create, search, edit, delete, audit, reject), SKU picking,
 * automatic outbound, and scanning of equipment numbers. The batch delivery-request operations
 * take a list of ids and return a list of SyncResult. PickBySku takes no arguments, so its input
 * has to reach it through instance state. SetPickBySkuParam is the member that accepts a pick's
 * query row, lot, quantity and target location, so call it first on the same instance.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.CustomsDeclaration.sydalio;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 对外暴露方法集合
    /// </summary>
    public interface IMelveTiaService
    {
        List<VReceiptListQueryDTO> SearchReceipt(SearchParameters queryparamsters, string mercyType);
        /// <summary>
        /// The optional where string defaults to null and is passed alongside the dynamic search
        /// parameters.
        /// </summary>
        List<ShippingOrderQueryDTO> GetShippingOrdersByQuery(SearchParameters queryparameters, string where = null);
        void UpdateReceiptUDF(SearchParameters search);
        List<PurchaseContractQueryDTO> SearchPurchaseContract(SearchParameters param);

        /// <summary>
        /// 创建要货任务
        /// </summary>
        /// <param name="cghtqdids"></param>
        /// <returns></returns>
        List<SyncResult> CreateDeliveryRequest(List<string> cghtqdids, decimal sendQty, DateTime sendDate);
        /// <summary>
        /// 要货任务查询
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        List<DeliveryRequestQueryDTO> SearchDeliveryRequest(SearchParameters param);
        /// <summary>
        /// 编辑要货任务
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="sendQty"></param>
        /// <param name="sendDate"></param>
        void EditDeliveryRequest(string guid, decimal sendQty, DateTime sendDate);
        /// <summary>
        /// 删除要货任务
        /// </summary>
        /// <param name="ids"></param>
        List<SyncResult> DeleteDeliveryRequest(List<string> ids);
        /// <summary>
        /// 审核要货任务
        /// </summary>
        /// <param name="ids"></param>
        List<SyncResult> AuditedDeliveryRequest(List<string> ids);
        /// <summary>
        /// 驳回要货任务
        /// </summary>
        List<SyncResult> RejectedDeliveryRequest(List<string> ids, string rejectedReason);

        /// <summary>
        /// Only the query row, lot, quantity and target location are required; the target LPN,
        /// case, pack and unit of measure default to null. This method returns nothing, so its
        /// values can only take effect through the instance.
        /// </summary>
        void SetPickBySkuParam(ShippingPickDetailQueryDTO pickSearchDto, LotAttributeDTO skuLot, decimal pickQty, string toLoc, string toLpnid = null, string toCaseid = null, string packId = null, string uomId = null);
        /// <summary>
        /// Reports its outcome as a WebApiResult instead of throwing away the result, and has no
        /// inputs of its own.
        /// </summary>
        WebApiResult PickBySku();
        void AutoOutbound(int limitCount, int limitDays);

        /// <summary>
        /// 查询添待扫描设备编号的出库单
        /// </summary>
        List<TkShippingEquipmentDetailQueryDTO> SearchShippingEquipment(SearchParameters param);


        /// <summary>
        /// Takes the same DTO type that SearchShippingEquipment returns, so searched rows can be
        /// passed back once their equipment numbers are filled in.
        /// </summary>
        void SaveScanEquipmentNo(List<TkShippingEquipmentDetailQueryDTO> data);

        /// <summary>
        /// Old and new values come in pairs: equipmentNo with newEquipmentNo, equipmentUdf2 with
        /// newEquipmentUdf2, and equipmentUdf1 with newEquipmentUdf1. The Udf1 pair comes after the
        /// Udf2 pair, so positional callers must keep this order.
        /// </summary>
        void ReplaceEquipmentNo(string equipmentNo, string equipmentUdf2, 
            string newEquipmentNo, string newEquipmentUdf2, string equipmentUdf1, string newEquipmentUdf1);
    }
}
