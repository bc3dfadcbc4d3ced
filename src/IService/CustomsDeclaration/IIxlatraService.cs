using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.ASN;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.CustomsCommon;
using SCM.WMS7.DTO.Query.InventoryLedger;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    /// <summary>
    /// Contract for this client's customs flows that create, receive, ship and allocate orders in
    /// one call.
    /// </summary>
    public interface IIxlatraService
    {
        void UpdateInvCountUdf(string countId, UDFSettingDTO udfSetting);
        void DeleteAttachmentAfterProcess(string countId, bool isHaveAttachment);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Creates a shipping order from the DTO and ships it in the same call; returns a string
        /// result.
        /// </summary>
        string CreatedShippingOrderAndShipped(ShippingOrderEditDTO order);
#endif
        /// <summary>
        /// IB调用生成SGASN并直接收货
        /// </summary>
        string CreatedReceiptAndReceiving(ReceiptEditDTO order);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Receiving step for the given receipt id; the exact effect is defined by the
        /// implementation.
        /// </summary>
        void ReceivingDZeroOut(string receiptId);
#endif
        ShippingOrderEditDTO GetShippingOrderEditDto(string orderId);
        /// <summary>
        /// The attachment flag is passed as a string, not a bool, so callers must use the values
        /// the implementation expects.
        /// </summary>
        void UpdateShippingOrderAttachmentFlag(string orderId,string isAttachment);
        List<vinventory> SearchInvSkuLoc(SearchParameters search);
        /// <summary>
        /// SG出库同步WMS出库
        /// </summary>
        void UpdateOrderDetailAndCreatedReceipt(ShippingOrderDetailQueryDTO detail,decimal orderQty, decimal receiptQty ,string receiptType);
        /// <summary>
        /// 出库分配指定库存(输入lot信息，指定的sku,限制拣配效率处理库存状态为3、先进先出，指定一个finv，可以为null)
        /// </summary>
        /// <param name="shippingOrderId">出库单id</param>
        /// <param name="skuId">sku</param>
        /// <param name="fromInvKey">指定库存</param>
        /// <param name="skuLot">分配的lot</param>
        /// <param name="qty">数量</param>
        void ProcessShippingOrderAssignInventory(string shippingOrderId, string skuId,int processMaxStatus, InvKey fromInvKey, LotAttributeEditDTO skuLot, decimal? qty);
    }
}
