using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.Bellevo;
using SCM.WMS7.DTO.Customization.Brirario;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    /// <summary>
    /// Client-specific picking, receiving, move, putaway and inventory-query operations.
    /// </summary>
    public interface IBrirarioService
    {
        ///<summary>
        ///获取拣货详情
        ///</summary>
        v_shipping_pick_list_by_menu GetShippingPickDetailByQuery(string shippingorderid, string lotattr01, string loc, string skuid,
           WHConfigQueryDTO wH);
        /// <summary>
        /// 生成逻辑质检单
        /// </summary>
        void SetParam(string receiptId, string skuId, bool isReturnSkuReceivingInfo, bool isReceivingPrintByPack);
        /// <summary>
        /// 作业确认收货
        /// </summary>
        void ReceivingBySku(LotAttributeDTO skulot, decimal qty, ReceivingSkuDTO receivingInfo, string tolocid, string tolpnid);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Both options are "Y"/"N" strings defaulting to "N".
        /// </summary>
        SyncResult MoveListNewBySku(List<InvMoveDTO> invmoves, WHConfigQueryDTO wh, string IsOnlyCreateOrder = "N", string IsToCaseInv = "N");
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 获取收货结果并清空相关属性
        /// </summary>
        ReceivingResult BuildReceivingResult();
#endif

        /// <summary>
        /// Takes no arguments, so it acts only on the state left by the preceding receiving calls.
        /// </summary>
        void AutoAddQcOrPutaway();

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 作业创建移库单并分配
        /// </summary>
        SyncResult CreatMoveAndAllocate(InvMoveEditDTO invMoveDTO, WHConfigQueryDTO wh);
#endif
        /// <summary>
        /// 入库单上架汇总
        /// </summary>
        List<InvmoveListDTO> GetInvMoveDetailList(string LOC, string MOVE_ID, string EXTERNAL_MOVE_ID);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Returns one result per processed detail instead of a single result.
        /// </summary>
        List<SyncResult> GetMoveDetailList(string moveid, string TO_LOC, string FROM_LOC, WHConfigQueryDTO wh);
#endif

        ///<summary>
        ///批量上架的Sku扫配属性
        ///</summary>
        List<object> BatchReceivingLotAttributeBySku(List<LotAttributeSkuImportDTO> lotAttributeSkuImportDTOs);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 根据单号集合合并上架商品数据
        /// </summary>
        PutawayDetailsQueryResult GetPutawayDetails(List<string> ids, string sku, WHConfigQueryDTO wh, string Lastloc);
#endif

        /// <summary>
        /// 按单上架上架操作
        /// </summary>
        WebApiResult PutawayConfirm(List<ReceiptSimplifyDTO> ReceiptSimplifys, decimal qty, string loc, WHConfigQueryDTO wh, List<string> AllReceiptIds);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 上架差异商品
        /// </summary>
        List<PutawayDiffQueryResult> GetPutawayDiffDetails(List<string> ids, WHConfigQueryDTO wh);
#endif

        ///<summary>
        ///上架差异确认
        ///</summary>
        WebApiResult PutawayDiifConfirm(List<PutawayDiffConfirmDTO> PutawayDiffConfirmDTOs,
            string putloc,
            WHConfigQueryDTO wh);

        ///<summary>
        ///查询指定入库单的列表信息
        ///</summary>
        object GetPutawaySumQty(List<string> ids);

        ///<summary>
        ///查询库存信息
        ///</summary>
        Tuple<object, List<VInvSkuLocQueryDTO>> SearchInventoryDataForSku(string SkuId, SearchParameters search);

        ///<summary>
        ///查询库存信息
        ///</summary>
        List<VInvSkuLocQueryDTO> SearchInventoryDataForLoc(SearchParameters search);


        /// <summary>
        /// 根据sku 和 专卖店 获取最后库位
        /// </summary>
        List<ShippingPickDetailQueryDTO> GetLastPickLocBySku(string ownerid, string skuid);

        /// <summary>
        /// 异常取消
        /// </summary>
        void CancelAllocatedForQty(List<string> pickIds);

        /// <summary>
        /// AllReceiptIds is passed apart from the per-line DTOs, so the full set of receipts in the
        /// batch is known even when only some lines carry quantities.
        /// </summary>
        WebApiResult QuickPutawayConfirm(List<QuickPutawayDTO> ReceiptSimplifys, string loc, WHConfigQueryDTO wh, List<string> AllReceiptIds);
    }
}
