using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Customization.Telvovik;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using ReceiptDetailHistoryEditDTO = SCM.WMS7.DTO.CustomsDeclaration.TELVOVIK.ReceiptDetailHistoryEditDTO;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    /// <summary>
    /// Customer-specific operations for manual allocation, empty bottle handling, receiving,
    /// stock-up picking and external order integration.
    /// </summary>
    public interface ITelvovikService
    {
        /// <summary>
        /// Takes an array of shipping IDs, unlike most members here, which take lists.
        /// </summary>
        List<ShippingPallertQueryDTO> GetShippingPallertInfos(string[] shippingIds);

        /// <summary>
        /// Sends back pallet rows of the shape GetShippingPallertInfos returns, and answers with a
        /// list of SyncResult.
        /// </summary>
        List<SyncResult> UpdateShippingPallertInfosDistributePick(List<ShippingPallertQueryDTO> param);

        /// <summary>
        /// 4.物料拣货－提交分配
        /// 查询分配库存
        /// </summary>
        /// <param name="shippingorderid"> 发运单ID</param>
        /// <param name="lined">发运单行号</param>
        /// <param name="ShippingPickDTO">发运拣货DTO</param>
        /// <param name="seachParameters">查询条件</param>
        /// <param name="strSqlWhere">SQL查询条件</param>
        /// <param name="isAllinv">库存明细是否可分配所有批次库存</param>
        List<ShippPickManualQueryDTO> SearchManualAllocatepp(string shippingorderid, string lined, ShippingPickDetailEditDTO ShippingPickDTO, SearchParameters seachParameters, string PskuClassId, string strSqlWhere, bool isAllinv);


        /// <summary>
        /// 23.半成品拣货－提交分配
        /// 查询分配库存
        /// </summary>
        /// <param name="shippingorderid"> 发运单ID</param>
        /// <param name="lined">发运单行号</param>
        /// <param name="ShippingPickDTO">发运拣货DTO</param>
        /// <param name="seachParameters">查询条件</param>
        List<ShippPickManualQueryDTO> SearchManualAllocatepg(string shippingorderid, string lined, ShippingPickDetailEditDTO ShippingPickDTO, SearchParameters seachParameters, string PskuClassId, string strSqlWhere, bool isAllinv);


        /// <summary>
        /// 26.重新配货--提交分配
        /// 查询分配库存
        /// </summary>
        /// <param name="shippingorderid"> 发运单ID</param>
        /// <param name="lined">发运单行号</param>
        /// <param name="ShippingPickDTO">发运拣货DTO</param>
        /// <param name="seachParameters">查询条件</param>
        List<ShippPickManualQueryDTO> SearchManualAllocateptt(string shippingorderid, string lined, ShippingPickDetailEditDTO ShippingPickDTO, SearchParameters seachParameters, string PskuClassId, bool isAllinv);

        /// <summary>
        /// 修改发运单udf字段
        /// </summary>
        /// <param name="shippingorderid"> 发运单ID</param>
        /// <param name="lined">需方</param>
        /// <param name="pskuClassId">需方ID</param>
        void UpdateOrderDetailUdf(string shippingorderid, string lined, string pskuClassId);

        /// <summary>
        /// 物料类型校验
        /// </summary>
        /// <param name="shippingorderid"> 发运单ID</param>
        /// <param name="lined">需方</param>
        string getSkuClass(string shippingorderid, string lined);

        /// <summary>
        /// 空瓶校验
        /// </summary>
        /// <param name="PskuClassId">物料类型</param>
        /// <param name="shippingorderid">发运单ID</param>
        /// <param name="lined">发运单行号</param>
        /// <param name="shippingpicklist">空瓶交货DTO</param>
        bool CheckBottleManage(string PskuClassId, string shippingorderid, string lined, List<ShippingPickDetailQueryDTO> shippingpicklist);


        /// <summary>
        /// margSku has no default. The result is model entities, shipping_order_detail, not DTOs.
        /// </summary>
        List<shipping_order_detail> GetOrderAllocation(string shippingorderid, string lined, string pskuClassId, bool margSku);

        /// <summary>
        /// 获取空瓶分配
        /// </summary>
        /// <param name="PskuClassId">物料类型</param>
        /// <param name="shippingorderid">发运单ID</param>
        /// <param name="lined">发运单行号</param>
        /// <param name="shippingpicklist">需拣货信息</param>
        List<bottle_manage> GetBottleManage(string PskuClassId, string shippingorderid, string lined, List<ShippingPickDetailQueryDTO> shippingpicklist);

        /// <summary>
        /// 获取空瓶分配
        /// </summary>
        /// <param name="PskuClassId">物料类型</param>
        /// <param name="shippingorderid">发运单ID</param>
        /// <param name="lined">发运单行号</param>
        /// <param name="shippingpicklist">需拣货信息</param>
        List<bottle_manage> GetBottleManageBybm(string PskuClassId, string shippingorderid, string lined, List<ShippingPickDetailQueryDTO> shippingpicklist);

        /// <summary>
        /// PDA-收货确认过账
        /// </summary>
        object GetShippingList(List<string> Ids, string ShippingOrderId);
        /// <summary>
        /// message is passed by ref so text can come back through it. unity, Lineids,
        /// receivingFilterDetail and receivingInfo default to null, and wh is the RoleManage
        /// warehouse config DTO.
        /// </summary>
        ReceivingResult ReceivingBySKUWithoutUom(string asnid, string skuid,LotAttributeDTO skulot, string tolocid, decimal qty, SCM.RoleManage.DTO.WHConfigQueryDTO wh, ref string message, Quantum.Framework.IWmsWorkContext unity = null, List<decimal> Lineids = null, SCM.WMS7.Service.Common.ReceivingFilterDetail.ReceivingFilterDetailManager receivingFilterDetail = null, ReceivingSkuDTO receivingInfo = null);

        /// <summary>
        /// PDA-物料复核查询
        /// </summary>
        object QueryProductBarcode(bool currentOrderType, List<string> OrderId, string SkuBarCode);

        /// <summary>
        /// 多业务指定仓 - 同步客户主数据并返回同步结果
        /// </summary>
        List<SyncResult> SyncOwnerSpecifyWhId(List<object> listData);

        /// <summary>
        /// OutPutQty is fully qualified from the TELVOVIK namespace, so no other imported type of
        /// that name is picked up.
        /// </summary>
        void ShippingOutPutQty(string WOID, List<SCM.WMS7.DTO.CustomsDeclaration.TELVOVIK.OutPutQty> OutPutQties);

        /// <summary>
        /// MES ASN新增接口
        /// </summary>
        string MesSaveReceipt(ReceiptEditDTO receiptInfo);


        /// <summary>
        /// MES扣库存接口   这是前面调用，后面废弃的
        /// </summary>
        string MesInvTransfer(string ITEMCODE, string SUPPLIER_ID, string LOT_PRODUCE, string LOT_ARRIVAL, string LOT_TANKER, string ASN_ID, string PO_NO, string Line_NO, System.DateTime? INSPECTION_DATE, string INSPECTIONRESULT, string TRANSFERTYPE);

        /// <summary>
        /// TMS废弃Html，推wms接口创建并过账工单
        /// </summary>
        string CreatedOrderAndShipped(ShippingOrderEditDTO order);

        /// <summary>
        /// 订单拆分同步单到WMS
        /// </summary>
        string TMSSplitShippingOrderSyncToWms(ShippingOrderEditDTO order);

        /// <summary>
        /// 推荐备货拣选
        /// </summary>
        void ShippingOrderStockupPick(string shippingOrderId, string caseId,
            List<ShippingWaveStockupDTO> stockups, decimal qty, bool IsPalletPick, UDFSettingDTO udfSetting);

        /// <summary>
        /// Pda 库存转请检 接口
        /// </summary>
        ReceivingResult ReceivingDZeroOutWarehouse(SCM.WMS7.DTO.Api.Telvovik.ReceivingDZeroOutWarehouseApiDTO receivingDZeroOutWarehouseParam);

        /// <summary>
        /// 推荐备货拣选 - 整托
        /// </summary>
        void ShippingOrderPalletStockupPick(string shippingOrderId,
            List<ShippingWaveStockupDTO> stockups, decimal qty);

        /// <summary>
        /// Pda 外运出库 Pda个子场快递, 转请检
        /// </summary>
        ReceivingResult ReceivingTransferToOutsideWarehouse(SCM.WMS7.DTO.Api.Telvovik.ReceivingDZeroOutWarehouseApiDTO receivingDZeroOutWarehouseParam);

        /// <summary>
        /// 整托发运-整托发运
        /// </summary>
        void ShippingOrderPalletSku(string shippOrderId, string exterOrderId, string skuId, decimal qty);

        /// <summary>
        /// 入库解析-收货
        /// </summary>
        ReceivingResult ReceivingBySku(string receiptId, string skuId, LotAttributeEditDTO skuLot, string toLoc, decimal qty, List<decimal> lineIds, ReceivingSkuDTO receivingInfo);
    }
}
