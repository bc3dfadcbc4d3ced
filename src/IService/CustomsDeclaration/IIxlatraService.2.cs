using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    public interface IIxlatraService
    {
        /// <summary>
        /// 58-北京密封服包盘点 - 更新盘点UDF
        /// </summary>
        void UpdateInvCountUdf(string countId, UDFSettingDTO udfSetting);

        /// <summary>
        /// 58-北京密封服包盘点 - 窗口确认方法里调用该方法
        /// 1.更新移动单图片链接
        /// 2.删除附件
        /// </summary>
        void DeleteAttachmentAfterProcess(string countId, bool isHaveAttachment);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Creating and shipping happen in one call; the returned string is the only result handed
        /// back.
        /// </summary>
        string CreatedShippingOrderAndShipped(ShippingOrderEditDTO order);
#endif

        string CreatedReceiptAndReceiving(ReceiptEditDTO order);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Takes only the receipt id; nothing is returned.
        /// </summary>
        void ReceivingDZeroOut(string receiptId);
#endif

        ShippingOrderEditDTO GetShippingOrderEditDto(string orderId);

        /// <summary>
        /// The attachment flag is a string, not a bool, so callers must pass the value form the
        /// implementation compares against.
        /// </summary>
        void UpdateShippingOrderAttachmentFlag(string orderId, string isAttachment);

        List<vinventory> SearchInvSkuLoc(SearchParameters search);

        /// <summary>
        /// 更新订单明细计划量和创建接收单
        /// </summary>
        /// <param name="detail">项次</param>
        /// <param name="orderQty">订单数量</param>
        /// <param name="receiptQty">收货单数量</param>
        /// <param name="receiptType">接收单类型</param>
        void UpdateOrderDetailAndCreatedReceipt(ShippingOrderDetailQueryDTO detail, decimal orderQty, decimal receiptQty, string receiptType);

        /// <summary>
        /// processMaxStatus is an int bound passed by the caller. fromInvKey and skuLot describe
        /// the source inventory. qty is nullable, so callers may omit an amount.
        /// </summary>
        void ProcessShippingOrderAssignInventory(string shippingOrderId, string skuId, int processMaxStatus, InvKey fromInvKey, LotAttributeEditDTO skuLot, decimal? qty);
    }
}
