using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Customization.Brirario;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    /// <summary>
    /// Many members take a WHConfigQueryDTO, so the warehouse context is supplied on each call.
    /// Put-away confirmations return WebApiResult, while move operations return SyncResult. Callers
    /// handle the two result types differently.
    /// </summary>
    public interface IBrirarioService
    {

        /// <summary>
        /// 交货计划明细查询
        /// </summary>
        /// <param name="shippingorderid"></param>
        /// <param name="lotattr01"></param>
        /// <param name="loc"></param>
        /// <param name="skuid"></param>
        /// <param name="wH"></param>
        /// <returns></returns>
        v_shipping_pick_list_by_menu GetShippingPickDetailByQuery(string shippingorderid, string lotattr01, string loc, string skuid, RoleManage.DTO.WHConfigQueryDTO wH);

        /// <summary>
        /// Sets the receipt, sku and flags used by the receiving calls that follow. ReceivingBySku
        /// has no receipt or sku id, and BuildReceivingResult and AutoAddQcOrPutaway take no
        /// arguments, so they depend on values set here.
        /// </summary>
        void SetParam(string receiptId, string skuId, bool isReturnSkuReceivingInfo, bool isReceivingPrintByPack);

        /// <summary>
        /// The receipt and sku come from SetParam, not from these arguments. qty is decimal, so
        /// fractional receipts are allowed by the signature.
        /// </summary>
        void ReceivingBySku(LotAttributeDTO skulot, decimal qty, ReceivingSkuDTO receivingInfo, string tolocid, string tolpnid);



#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// IsOnlyCreateOrder and IsToCaseInv are "Y"/"N" strings that default to "N", not bools.
        /// Omitting them keeps the "N" behaviour. The whole list yields a single SyncResult.
        /// </summary>
        SyncResult MoveListNewBySku(List<InvMoveDTO> invmoves, RoleManage.DTO.WHConfigQueryDTO wh,string IsOnlyCreateOrder = "N", string IsToCaseInv = "N");
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 构建收货后响应结果
        /// </summary>
        ReceivingResult BuildReceivingResult();
#endif

        /// <summary>
        /// 自动添加待QC和上架记录
        /// </summary>
        void AutoAddQcOrPutaway();

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Takes one InvMoveEditDTO and returns one SyncResult, unlike MoveListNewBySku, which
        /// takes a list of moves.
        /// </summary>
        SyncResult CreatMoveAndAllocate(InvMoveEditDTO invMoveDTO, RoleManage.DTO.WHConfigQueryDTO wh);
#endif

        /// <summary>
        /// 汇总移库明细和任务分组的数据
        /// </summary>
        /// <param name="LOC"></param>
        /// <param name="MOVE_ID"></param>
        /// <param name="EXTERNAL_MOVE_ID"></param>
        /// <returns></returns>
        List<InvmoveListDTO> GetInvMoveDetailList(string LOC, string MOVE_ID, string EXTERNAL_MOVE_ID);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 获取移库单的明细汇总 +货位
        /// </summary>
        /// <param name="moveid"></param>
        /// <param name="TO_LOC"></param>
        /// <param name="FROM_LOC"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        List<SyncResult> GetMoveDetailList(string moveid, string TO_LOC, string FROM_LOC, RoleManage.DTO.WHConfigQueryDTO wh);
#endif

        /// <summary>
        /// 批量保存收货明细批次属性
        /// </summary>
        /// <param name="lotAttributeSkuImportDTOs"></param>
        /// <returns></returns>
        List<object> BatchReceivingLotAttributeBySku(List<LotAttributeSkuImportDTO> lotAttributeSkuImportDTOs);


#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 获取上架明细数据
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        PutawayDetailsQueryResult GetPutawayDetails(List<string> ids, string sku, RoleManage.DTO.WHConfigQueryDTO wh, string Lastloc);
#endif




        /// <summary>
        /// 上架确认
        /// </summary>
        /// <param name="ReceiptSimplifys"></param>
        /// <param name="qty"></param>
        /// <param name="loc"></param>
        /// <param name="wh"></param>
        /// <param name="AllReceiptIds"></param>
        /// <returns></returns>
        WebApiResult PutawayConfirm(List<ReceiptSimplifyDTO> ReceiptSimplifys, decimal qty, string loc, RoleManage.DTO.WHConfigQueryDTO wh, List<String> AllReceiptIds);


#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 获取上架不一致明细数据
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<PutawayDiffQueryResult> GetPutawayDiffDetails(List<string> ids, RoleManage.DTO.WHConfigQueryDTO wh);
#endif


        /// <summary>
        /// 不一致上架确认
        /// </summary>
        /// <param name="PutawayDiffConfirmDTOs"></param>
        /// <param name="putloc"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        WebApiResult PutawayDiifConfirm(List<PutawayDiffConfirmDTO> PutawayDiffConfirmDTOs, string putloc, RoleManage.DTO.WHConfigQueryDTO wh);


        /// <summary>
        /// 获取计算不一致上架总和
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        object GetPutawaySumQty(List<string> ids);

        /// <summary>
        /// 精细化查询库存 SKU模式
        /// </summary>
        /// <returns></returns>
        Tuple<object, List<VInvSkuLocQueryDTO>> SearchInventoryDataForSku(string SkuId, SearchParameters search);


        /// <summary>
        /// 精细化查询库存 库位模式
        /// </summary>
        /// <returns></returns>
        List<VInvSkuLocQueryDTO> SearchInventoryDataForLoc(SearchParameters search);


        /// <summary>
        /// 根据货主和料号到交货计划里面取
        /// </summary>
        /// <param name="ownerid"></param>
        /// <param name="skuid"></param>
        /// <returns></returns>
        List<ShippingPickDetailQueryDTO> GetLastPickLocBySku(string ownerid, string skuid);


        /// <summary>
        /// 数量配货取消配货信息
        /// </summary>
        /// <param name="pickIds"></param>
        void CancelAllocatedForQty(List<string> pickIds);

        /// <summary>
        /// 快捷上架确认
        /// </summary>
        /// <param name="ReceiptSimplifys"></param>
        /// <param name="loc"></param>
        /// <param name="wh"></param>
        /// <param name="AllReceiptIds"></param>
        /// <returns></returns>
        WebApiResult QuickPutawayConfirm(System.Collections.Generic.List<SCM.WMS7.DTO.CustomsDeclaration.Bellevo.QuickPutawayDTO> ReceiptSimplifys, string loc, RoleManage.DTO.WHConfigQueryDTO wh, System.Collections.Generic.List<string> AllReceiptIds);
    }
}
