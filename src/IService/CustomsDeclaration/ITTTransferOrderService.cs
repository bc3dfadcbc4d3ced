using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Customization.SOLRILIO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    /// <summary>
    /// Contract for transfer orders: header CRUD, approval, detail lines keyed by order id plus
    /// line id, and generation of bonded receipts and shipping orders.
    /// </summary>
    public interface ITTTransferOrderService
    {
        List<tt_transfer_order> Search(SearchParameters search);
        tt_transfer_order Get(string id);

        string Create(TTTransferOrderEditDTO editDto);
        void Edit(TTTransferOrderEditDTO editDto);
#if CANNOT_COMPILE // nobody implements or calls it
        void UpdateSataus(TTTransferOrderEditDTO editDto);
#endif
        void delete(string ids);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 申请 转库单审核流程
        /// </summary>
        string ApplyOrder(string id);
#endif

        /// <summary>
        /// A detail line is identified by the order id together with a decimal line id, not by a
        /// guid.
        /// </summary>
        tt_transfer_order_detail GetDetail(string id,decimal lineID);
        List<tt_transfer_order_detail> SearchDetail(SearchParameters searchParameters);
        /// <summary>
        /// 批量创建转库单详情
        /// </summary>
        void BatchCreateDetail(string orderID, List<TTTransferOrderDetailEditDTO> details);
        string CreateDetail(TTTransferOrderDetailEditDTO transferOrderDetailDTO);
        void EditDetail(TTTransferOrderDetailEditDTO transferOrderDetailDTO);
        /// <summary>
        /// Deletes several lines of one order in a single call; every line id refers to the same
        /// order id.
        /// </summary>
        void deleteDetail(string id, List<decimal> lineIDs);
        /// <summary>
        /// 保税入库单生成
        /// 货转入库新增报关入库单创建
        /// 类似于收货按钮
        /// </summary>
        void ReceiptHC(string id);
        /// <summary>
        /// 保税出库单生成
        /// 货转出库新增报关出库单创建
        /// 类似于收货按钮
        /// </summary>
        void ShippingOrderHC(string id);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Queries warehouse inventory for a transfer; TargetOwnerID names the owner the stock
        /// would move to.
        /// </summary>
        List<InvTransferDataQueryDTO> QueryWhInvByWh(SearchParameters serachpara, string TargetOwnerID);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Generates a receipt from the shipping order of the given transfer order id.
        /// </summary>
        void GenralReceiptByYCShippingOrder(string id);
#endif
    }
}
