using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit.Yl;
using SCM.WMS7.Service.Common.Processor;
using SCM.Contract.WMS7.IService;

namespace SCM.WMS7.Service.IService
{
    public interface IEvtatroService
    {

        /// <summary>
        /// The search parameters are passed by ref, so the implementation may replace the caller's
        /// instance. Callers should read the variable again after the call.
        /// </summary>
        public List<EvtatroEngineerVinvQueryDTO> SearchEngineerVinv(ref SearchParameters queryparamsters);
        public List<EvtatroPhysicalVinvQueryDTO> SearchVinv(ref SearchParameters search);

        decimal GetCostAccount();

        decimal GetReceiptAccount();

        decimal GetSaleAccount();

        string UpdateTransferDetail(string transferId, InvTransferDetailEditDTO detail);

        public List<SyncResult> SaveShippingOrder(ShippingOrderEditDTO shippingorderEditDTO);

        /// <summary>
        /// 已有库存日志的情况下，修改以后重新生成最新的数据
        /// </summary>
        public void SyncInvData(int days);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 定制的出库相关的几个过        
        /// 包含分配  拣货  担保
        /// </summary>
        public List<SyncResult> CustomShipping(string shippingOrderId, bool Allocate, bool Pick, bool Shipping);
#endif

        /// <summary>
        /// 定制的出库相关的几个过       
        /// 根据出库过滤器来执行 
        /// </summary>
        public List<SyncResult> CustomShippingExec(SearchParameters search);

        /// <summary>
        /// 一单到底  进行上架 出库分配担保
        /// </summary>       
        public List<SyncResult> OneClickReceiptShipping(ReceiptEditDTO dto);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 根据出库单删除出库单相关的数据
        /// </summary>
        public List<SyncResult> CancelOrDeleteShippingOrder(string shippingOrderId, bool isDeleteOrder, bool isCancelOrder, bool isDeleteDetail);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// A zone and a location are saved in one call and return a single list of results.
        /// </summary>
        public List<SyncResult> SaveZoneLocation(ZoneEditDTO zoneEditDTO, LocationEditDTO locationEditDTO);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        public List<SyncResult> OneClickShipping(ShippingOrderEditDTO shippingorderEditDTO);
#endif

        public List<InvTransferQueryResult> GetInvTransferAndFirstDetail(SearchParameters param, string buttonID = null);

        /// <summary>
        /// Both confirmation modes default to false; callers that omit them get a plain detail
        /// confirmation.
        /// </summary>
        public List<SyncResult> TransferDetailSaveConfirm(string transferId,
                                List<inv_transfer_pick_detail> invTransferDetails,
                                bool IS_LINEID_CONFIRM = false, bool IS_RETURN_CONFIRM = false);

        /// <summary>
        /// autoCreateID is a string flag defaulting to "Y", not a bool.
        /// </summary>
        public void InvTransferAllocateComplate(InvTransferEditDTO data, bool isAllTransfer, string autoCreateID = "Y");


#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 自动执行 移库单的完成分配操作
        /// </summary>
        public List<SyncResult> InvTransferAllocateComplateExec(SearchParameters search);
#endif

        /// <summary>
        /// 根据入库单创建出库单、然后分配
        /// </summary>
        public List<SyncResult> SaveShippingByReceipt(List<string> receiptIds);

        /// <summary>
        /// 根据入库单创建出库单、然后分配
        /// </summary>
        public List<SyncResult> OneClickReceiptShippingExec(List<string> receiptIds);
    }
}
