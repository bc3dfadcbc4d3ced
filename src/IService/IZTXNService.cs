using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.RALBENO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.Processor.ClassifyProcessor;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Api.ELLEREL;
using Dapper;
using SCM.WMS7.DataProvider.Views;
using SCM.WMS7.DTO.Customization.Brirario;
using SCM.WMS7.DTO.Others;
using SCM.WMS7.DTO.PadUse;
using SCM.WMS7.Model.Common;
using SCM.WebApi.DTO.Customization;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for one client's receiving, allocation, picking, putaway and load-order operations.
    /// </summary>
    public interface IZTXNService
    {
#if CANNOT_COMPILE // nothing calls it; its implementation (RALBENOService) is left out
        /// <summary>
        /// Allocates and picks a total quantity of one SKU on a shipping order, limited to the
        /// listed lots and to one location.
        /// </summary>
        public List<SyncResult> AllcationAndPickByOrderID(string shippingOrderID, decimal AllQty, string skuID,
            List<string> lots, string loc);
#endif

        /// <summary>
        /// IsAutoBJ is passed as a string flag, not a bool.
        /// </summary>
        public void ReceiptConfirmPost(string receiptId, string IsAutoBJ);

        public object GetReceiptDetailQueryDTO(string skuId, string receiptId);

        public List<ReceiptQueryDTO> GetReceiptQueryDTOList(SearchParameters search,
            List<string> skuIds, int minReceiptStatus);

#if CANNOT_COMPILE // nobody implements or calls it
        public bool Receiving(string receiptId, string skuId, string lpnId,
                                string loc, LotAttributeDTO skuLot, ReceivingSkuDTO receivingSku, decimal qty);
#endif


#if CANNOT_COMPILE // nobody implements or calls it
        public string CloseReceiptByReceiptIdAndSkuId(string receiptId, string skuId);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        public string BatchReceving(string asnid, List<ReceiptDetailHistoryEditDTO> hislist,
            WHConfigQueryDTO wh, string externalid);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        public void OutBoundChargeAgainst(string orderID);
#endif
#if CANNOT_COMPILE // nothing calls it; its implementation (RALBENOService) is left out
        public void CancelReceiving(string receiptId, List<string> historyIds);
#endif
        public void ReceiptConfirmPostForPC(string receiptId, string hittoryID);
#if CANNOT_COMPILE // nothing calls it; its implementation (RALBENOService) is left out
        public List<SyncResult> AllcationAndPickByCase(string shippingOrderID, string skuID, string loc, List<string> caseID);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Both type-code lists narrow which locations may be suggested for the LPN within the
        /// given area.
        /// </summary>
        public string GetSuggestLoc(string lpnId, string areaId, List<string> locFromTaskTypescs, List<string> locFromSameLotTypescs);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        public string OneKeyReceivingPutaway(List<string> lpnIds, string putawayLoc);
#endif

        public void NoReferenceReceiptCheck(string receiptType);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 深圳新基地专用
        /// 按拣货情况进行装车
        /// </summary>
        public List<SyncResult> LoadOrderShippingByPickIds(string loadId, List<string> pickIds);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Interface members are public by default in C#, so this member is public like the others
        /// that carry the modifier.
        /// </summary>
        string SaveLoadeOrder(LoadOrderEditDTO loadOrderDTO);
#endif

    }
}
