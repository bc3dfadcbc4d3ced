using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Api.DALVAVEX;
using SCM.WMS7.DTO.CustomsDeclaration.BillOfLading;
using SCM.WMS7.DTO.CustomsDeclaration.PickSortPut;
using SCM.WMS7.DTO.CustomsDeclaration.DALVAVEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.CustomsCommon;
using SCM.WMS7.DTO.Query.InboundReview;
using SCM.WMS7.DTO.Query.InventoryLedger;
using SCM.WMS7.DTO.Query.DALVAVEX;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration.Dalvavex;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    /// <summary>
    /// Contract for this client's load, damage, replacement, LPN and duty workflows.
    /// </summary>
    public interface IDalvavexService
    {
        /// <summary>
        /// Applies the lot attribute to every inventory record matched by the filter, so a broad
        /// filter changes many rows.
        /// </summary>
        void UpdateLotAttributeByQeury(QueryModel filter, LotAttributeEditDTO lotAttribute);
        /// <summary>
        /// Processes the inventory flag for the given shipping order.
        /// </summary>
        void ProcessShippingOrdderInvFlag(string shippingOrderId);
        void UpdateReceiptDetailLotByQeury(QueryModel filter, LotAttributeEditDTO lotAttribute);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Stocks up a whole trailer by vehicle number and sort number; outcomes are returned per
        /// item rather than thrown.
        /// </summary>
        List<SyncResult> WholeTrailerStockup(string vehicleNumber, string sortNo);
#endif
        /// <summary>
        /// 货品报损 用损坏的货品，货品分配生成shippingOrderAllocationDetail,
        /// 再用shippingOrderAllocationDetail补进shippingOrderDetail
        /// </summary>
        void DamagedReplacement(string shippingOrderId, string skuId, string replaceLoc, decimal damagedQty, decimal replaceQty, QueryModel replaceInvFilter);
        /// <summary>
        /// Allocates pickQty of one SKU for the order using only inventory matched by invFilter.
        /// </summary>
        void AllocateToPick(string shippingOrderId, string ownerId, string skuId, decimal pickQty, QueryModel invFilter);
        void UpdateShippingOrder(ShippingOrderEditDTO order);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 解除SO预占库位
        /// </summary>
        void FreeLocation(string shippingOrderId);
#endif
        /// <summary>
        /// Applies the same UDF, waybill, vehicle and driver values to every order the search
        /// matches.
        /// </summary>
        void UpdateShippingOrderInfo(SearchParameters search, UDFSettingDTO udfDto, string waybillNo, string vehicleNumber, string driverName);
        /// <summary>
        /// Returns duty composites for several warehouses on one date.
        /// </summary>
        List<WorkDutyCompositeDto> SearchWorkDutyCompositeList(List<string> whgids, DateTime workDutyDate);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Each entry in the returned list reports the outcome for one item, so a batch can partly
        /// succeed.
        /// </summary>
        List<SyncResult> SaveInvTransferDisassemblys(List<InvTransferDisassemblyDTO> infos, string transferID);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Lines are passed as one string, so the caller must use the separator the implementation
        /// expects.
        /// </summary>
        List<SyncResult> DeleteInvTransferDisassembly(string strLine, string transferID);
#endif
        void ReplaceLpnDetail(string transferID);
        /// <summary>
        /// 根据caseid获取LpnDetailLayer信息
        /// </summary>
        LpnDetailLayer GetLpnLayerInfo(string caseId);
        /// <summary>
        /// Returns every layer under one LPN, whereas GetLpnLayerInfo returns the layer of a single
        /// case.
        /// </summary>
        List<LpnDetailLayer> GetOrgLpnLayerInfos(string lpnId);
        /// <summary>
        /// Handles damaged quantity for one case in an LPN by moving it to toLoc and applying the
        /// UDF values.
        /// </summary>
        void DamagedProcess(string shippingOrderId, string skuId, string toLoc, decimal damagedQty, string lpnId, string caseId, UDFSettingDTO udfSetting);
        void CrossWarehouseDelivery(string id);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Load拣货完成生成拣货点清
        /// </summary>
        void CheckLoadOrderPickedComplete(string loadId);
#endif
        /// <summary>
        /// 装车完成出库
        /// 1.调用装车完成出库接口：POST /api/Load/LoadShipped
        /// </summary>
        /// <param name="loadId"></param>
        void CheckLoadOrderShippedComplete(string loadId);
        /// <summary>
        /// Ships the load directly.
        /// </summary>
        void LoadOrderShipped(string loadId);
        /// <summary>
        /// 批量替换原理：
        /// 0. 将绑定出库单详情id的装箱信息都到分配库存表
        /// 1. 在出库单详情中插入目标货品的详情
        /// 2. 分配库存
        /// 3. 完成分配更新装箱信息
        /// 4. 删除原来源sku的出库单详情
        /// 注：批量替换的来源出库单详情的装箱信息中，始终做替换状态停留在待替换的状态，不会变更为已替换
        /// 每次批量替换的过程都会先清空目标出库单详情的装箱信息与分配库存信息
        /// 并且因为完成分配会产生一个新的替换装箱信息替换明细，该明细不受源详情的替换状态影响，因此源出库单详情将永远不会被替换
        /// </summary>
        void SkuReplacePrcocess(string shippingOrderId, decimal lineId);
        /// <summary>
        /// Builds pallets automatically from the request.
        /// </summary>
        void AutoPalletized(AutoPalletizedRequestDTO param);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Changes the SKU recorded against a receipt LPN.
        /// </summary>
        void ChangeReceiptLpnSku(ChangeSkuEditDTO dto);
#endif
    }
}
