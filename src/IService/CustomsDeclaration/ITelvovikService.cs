/*
 * Declares one customer's extra shipping, receiving and interface operations. Many shipping-side
 * members address an order line by shippingorderid and lined, often together with a PskuClassId.
 * They cover pallet counts, manual pick queries, order detail UDF updates, and checking
 * bottle_manage figures against a pick list. Receiving members return ReceivingResult, the MES and
 * TMS entry points return strings, and the batch updates return SyncResult lists. Stockup picking
 * comes in a case form and a whole-pallet form, and the interface fixes no order of calls between
 * any of its members.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.TELVOVIK;
using SCM.WMS7.DTO.Customization.Telvovik;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ReceivingFilterDetail;
using SCM.WMS7.Service.ISqlOptimize;
using System;
using System.Collections.Generic;
using static Dapper.SqlMapper;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    /// <summary>
    /// 额外的扩展接口
    /// </summary>
    public interface ITelvovikService
    {
        /// <summary>
        /// 根据出货单获取发货托盘数量状态
        /// </summary>
        /// <param name="shippingIds"></param>
        /// <returns></returns>
        List<SCM.WMS7.DTO.Customization.Telvovik.ShippingPallertQueryDTO> GetShippingPallertInfos(string[] shippingIds);
        /// <summary>
        /// 更新发货托盘数量状态
        /// </summary>
        /// <param name="param"></param>
        List<SyncResult> UpdateShippingPallertInfosDistributePick(List<SCM.WMS7.DTO.Customization.Telvovik.ShippingPallertQueryDTO> param);
        /// <summary>
        /// 手动拣货查询波次拣货明细
        /// </summary> 
        List<ShippPickManualQueryDTO> SearchManualAllocatepp(string shippingorderid, string lined, SCM.WMS7.DTO.Edit.ShippingPickDetailEditDTO ShippingPickDTO, SearchParameters seachParameters, string PskuClassId, string strSqlWhere, bool isAllinv);
        /// <summary>
        /// 手动拣货查询波次拣货明细
        /// </summary> 
        List<ShippPickManualQueryDTO> SearchManualAllocatepg(string shippingorderid, string lined, SCM.WMS7.DTO.Edit.ShippingPickDetailEditDTO ShippingPickDTO, SearchParameters seachParameters, string PskuClassId, string strSqlWhere, bool isAllinv);
        /// <summary>
        /// 手动拣货查询波次拣货明细
        /// </summary> 
        List<ShippPickManualQueryDTO> SearchManualAllocateptt(string shippingorderid, string lined, SCM.WMS7.DTO.Edit.ShippingPickDetailEditDTO ShippingPickDTO, SearchParameters seachParameters, string PskuClassId, bool isAllinv);

        /// <summary>
        /// 根据客户udf1，20来更新出货订单明细udf20，加上库存类型udf1   
        /// </summary>
        /// <param name="shippingorderid"></param>
        /// <param name="lined"></param>
        void UpdateOrderDetailUdf(string shippingorderid, string lined, string pskuClassId);

        /// <summary>
        /// Returns a class value as a string for the order line given by shippingorderid and lined.
        /// Other members here take a similar class through their PskuClassId parameters.
        /// </summary>
        string getSkuClass(string shippingorderid, string lined);

        /// <summary>
        /// 检查wms中要出库物料醇、酒、普的数量和理货系统的是否一致
        /// </summary>
        /// <param name="PskuClassId"></param>
        /// <param name="shippingorderid"></param>
        /// <param name="lined"></param>
        /// <param name="shippingpicklist"></param>
        /// <returns></returns>
        bool CheckBottleManage(string PskuClassId, string shippingorderid, string lined, List<ShippingPickDetailQueryDTO> shippingpicklist);

        /// <summary>
        /// Returns shipping_order_detail model rows rather than DTOs, narrowed by order, line and
        /// class. margSku is a caller-set switch on that lookup.
        /// </summary>
        List<shipping_order_detail> GetOrderAllocation(string shippingorderid, string lined, string pskuClassId, bool margSku);

        /// <summary>
        /// Takes the same four inputs as CheckBottleManage but returns the bottle_manage rows
        /// rather than a yes/no result.
        /// </summary>
        List<bottle_manage> GetBottleManage(string PskuClassId, string shippingorderid, string lined, List<ShippingPickDetailQueryDTO> shippingpicklist);
        /// <summary>
        /// This has the same signature as GetBottleManage, so callers choose between the two
        /// lookups by name alone.
        /// </summary>
        List<bottle_manage> GetBottleManageBybm(string PskuClassId, string shippingorderid, string lined, List<ShippingPickDetailQueryDTO> shippingpicklist);

        /// <summary>
        /// 扫描批次号获取订单明细
        /// </summary>
        /// <returns></returns>
        object GetShippingList(List<string> Ids, string ShippingOrderId);

        /// <summary>
        /// 成品序列号收货----序列号确定库位
        /// </summary>
        /// <param name="asnid">收货单号</param>
        /// <param name="skuid">产品id</param>
        /// <param name="skulot">批次信息</param>
        /// <param name="tolocid">库位</param>
        /// <param name="qty">收货数量</param>
        /// <param name="wh">仓库id</param>
        /// <param name="unity">用户unity</param>
        /// <param name="Lineids">收货行信息</param> 
        /// <param name="receivingFilterDetail">收货明细过滤类</param>
        /// <param name="receivingInfo">收货信息</param>
        /// <returns></returns>
        ReceivingResult ReceivingBySKUWithoutUom(string asnid, string skuid, LotAttributeDTO skulot, string tolocid, decimal qty, WHConfigQueryDTO wh, ref string message, IWmsWorkContext unity = null, List<decimal> Lineids=null, ReceivingFilterDetailManager receivingFilterDetail=null, ReceivingSkuDTO receivingInfo = null);

        /// <summary>
        /// 通过条码获取申报单或订单产品和数量
        /// </summary>
        /// <returns></returns>
        object QueryProductBarcode(bool currentOrderType, List<string> OrderId, string SkuBarCode);
        /// <summary>
        /// 异步处理-业务单据同步更新Inv库存指定仓等信息
        /// 库存和单据的指定仓不一致时才更新
        /// </summary>
        /// <returns></returns>
        List<SyncResult> SyncOwnerSpecifyWhId(List<object> listData);

        /// <summary>
        /// 产成品入库更新订单数量
        /// </summary>
        /// <param name="WOID"></param>
        void ShippingOutPutQty(string WOID,List<OutPutQty> OutPutQties);

        /// <summary>
        /// Saves one receipt from a ReceiptEditDTO and reports the outcome as a string rather than
        /// a typed result, like the other MES and TMS entry points here.
        /// </summary>
        string MesSaveReceipt(ReceiptEditDTO receiptInfo);

        /// <summary>
        /// Mes产品转SKU
        /// </summary>
        /// <returns></returns>
        string MesInvTransfer(string ITEMCODE, string SUPPLIER_ID, string LOT_PRODUCE,
                             string LOT_ARRIVAL, string LOT_TANKER, string ASN_ID, string PO_NO, string Line_NO, DateTime? INSPECTION_DATE, string INSPECTIONRESULT, string TRANSFERTYPE);

        /// <summary>
        /// TMS生成出库单并进行冻结出库
        /// </summary>
        /// <param name="order"></param>
        string CreatedOrderAndShipped(ShippingOrderEditDTO order);

        /// <summary>
        /// Takes the same ShippingOrderEditDTO as CreatedOrderAndShipped and also returns text, so
        /// callers can handle both results the same way.
        /// </summary>
        string TMSSplitShippingOrderSyncToWms(ShippingOrderEditDTO order);

        /// <summary>
        /// 箱备货拣货
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="caseId"></param>
        /// <param name="stockups"></param>
        /// <param name="qty"></param>
        void ShippingOrderStockupPick(string shippingOrderId, string caseId, List<ShippingWaveStockupDTO> stockups, decimal qty, bool IsPalletPick, UDFSettingDTO udfSetting);
        /// <summary>
        /// 处理整除不进行转仓
        /// </summary>
        /// <param name="receivingDZeroOutWarehouseParam"></param>
        /// <returns></returns>
        ReceivingResult ReceivingDZeroOutWarehouse(SCM.WMS7.DTO.Api.Telvovik.ReceivingDZeroOutWarehouseApiDTO receivingDZeroOutWarehouseParam);

        /// <summary>
        /// 整托备货拣货
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="stockups"></param>
        /// <param name="qty"></param>
        void ShippingOrderPalletStockupPick(string shippingOrderId, List<ShippingWaveStockupDTO> stockups, decimal qty);

        /// <summary>
        /// 处理整除并进行转仓
        /// </summary>
        /// <param name="receivingDZeroOutWarehouseParam"></param>
        /// <returns></returns>
        ReceivingResult ReceivingTransferToOutsideWarehouse(SCM.WMS7.DTO.Api.Telvovik.ReceivingDZeroOutWarehouseApiDTO receivingDZeroOutWarehouseParam);

        /// <summary>
        /// Identifies the shipping order by both its own id and an external order id, plus one SKU
        /// and a quantity. The pallet stockup pick above takes a list of stockup rows instead.
        /// </summary>
        void ShippingOrderPalletSku(string shippOrderId, string exterOrderId, string skuId, decimal qty);
        /// <summary>
        /// This is a leaner form of ReceivingBySKUWithoutUom. It takes LotAttributeEditDTO instead
        /// of LotAttributeDTO and requires line ids and receiving info rather than defaulting them
        /// to null. It has no warehouse, message or work-context parameters.
        /// </summary>
        ReceivingResult ReceivingBySku(string receiptId, string skuId, LotAttributeEditDTO skuLot, string toLoc, decimal qty, List<decimal> lineIds, ReceivingSkuDTO receivingInfo);
    }
}
