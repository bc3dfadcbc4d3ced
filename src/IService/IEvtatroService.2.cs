using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// SearchEngineerVinv and SearchVinv take SearchParameters by ref, so the implementation may
    /// replace the caller's instance. Callers must pass an assignable variable, not an expression
    /// or property.
    /// </summary>
    public interface IEvtatroService
    {
        /// <summary>
        /// 查询工程料账
        /// </summary>
        /// <param name="queryparamsters"></param>
        /// <returns></returns>
        List<EvtatroEngineerVinvQueryDTO> SearchEngineerVinv(ref SearchParameters queryparamsters);

        /// <summary>
        /// 查询实物料账
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<EvtatroPhysicalVinvQueryDTO> SearchVinv(ref SearchParameters search);


        /// <summary>
        /// 查询成本科目
        /// </summary>
        /// <returns></returns>
        decimal GetCostAccount();

        /// <summary>
        /// 查询收货科目
        /// </summary>
        /// <returns></returns>
        decimal GetReceiptAccount();

        /// <summary>
        /// 查询销售科目
        /// </summary>
        /// <returns></returns>
        decimal GetSaleAccount();

        /// <summary>
        /// 修改转移单明细数量
        /// </summary>
        /// <returns></returns>
        string UpdateTransferDetail(string transferId, InvTransferDetailEditDTO detail);

        /// <summary>
        /// 保存出库单
        /// </summary>
        /// <returns></returns>
        List<SyncResult> SaveShippingOrder(ShippingOrderEditDTO shippingorderEditDTO);
        void SyncInvData(int days);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        ///数量异动， 差异调整（配货完成数量）
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="Allocate"></param>
        /// <param name="Pick"></param>
        /// <param name="Shipping"></param>
        /// <returns></returns>
        List<SyncResult> CustomShipping(string shippingOrderId, bool Allocate, bool Pick, bool Shipping);
#endif

        /// <summary>
        /// 数量异动， 差异调整（配货完成数量）
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<SyncResult> CustomShippingExec(SearchParameters search);


        /// <summary>
        /// 一键签收
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        List<SyncResult> OneClickReceiptShipping(ReceiptEditDTO dto);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 取消出库单
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        List<SyncResult> CancelOrDeleteShippingOrder(string shippingOrderId, bool isDeleteOrder, bool isCancelOrder, bool isDeleteDetail);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 保存库区-库位
        /// </summary>
        /// <param name="zoneEditDTO"></param>
        /// <param name="locationEditDTO"></param>
        /// <returns></returns>
        List<SyncResult> SaveZoneLocation(ZoneEditDTO zoneEditDTO, LocationEditDTO locationEditDTO);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 一键异常签收
        /// </summary>
        /// <param name="shippingorderEditDTO"></param>
        /// <returns></returns>
        List<SyncResult> OneClickShipping(ShippingOrderEditDTO shippingorderEditDTO);
#endif


        /// <summary>
        /// 根据转移单状态获取转移明细记录
        /// </summary>
        /// <returns></returns>
        List<InvTransferQueryResult> GetInvTransferAndFirstDetail(SearchParameters param, string buttonID = null);


        /// <summary>
        /// 转移单明细批量保存,确认
        /// </summary>
        /// <returns></returns>
        List<SyncResult> TransferDetailSaveConfirm(string transferId, List<inv_transfer_pick_detail> invTransferDetails,bool IS_LINEID_CONFIRM = false, bool IS_RETURN_CONFIRM = false);

        /// <summary>
        /// autoCreateID is a string flag that defaults to "Y", not a bool, so callers that omit it
        /// get the "Y" behaviour. The method returns nothing, unlike the search-driven variant
        /// below.
        /// </summary>
        void InvTransferAllocateComplate(InvTransferEditDTO data, bool isAllTransfer, string autoCreateID = "Y");
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// This is the search-driven variant and returns a SyncResult list. It takes neither
        /// isAllTransfer nor autoCreateID, so those are decided by the implementation.
        /// </summary>
        List<SyncResult> InvTransferAllocateComplateExec(SearchParameters search);
#endif

        /// <summary>
        /// 保存出库单，并生成出入库工单
        /// </summary>
        /// <returns></returns>
        List<SyncResult> SaveShippingByReceipt(List<string> receiptIds);

        /// <summary>
        /// List-based variant of OneClickReceiptShipping. It is keyed by receipt ids instead of a
        /// single ReceiptEditDTO.
        /// </summary>
        List<SyncResult> OneClickReceiptShippingExec(List<string> receiptIds);
    }
}
