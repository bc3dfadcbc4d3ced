using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Customization.SOLRILIO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    /// <summary>
    /// Transfer instruction orders and their details. A detail is keyed by order id plus a decimal
    /// line id. Order deletes take ids as one string, while detail deletes take a list of line ids.
    /// </summary>
    public interface ITTTransferOrderService
    {
        /// <summary>
        /// 查询
        /// </summary>
        List<tt_transfer_order> Search(SearchParameters search);

        /// <summary>
        /// 单据获取
        /// </summary>
        tt_transfer_order Get(string id);  

        /// <summary>
        /// 创建调拨指令
        /// </summary>
        string Create(TTTransferOrderEditDTO editDto);

        /// <summary>
        /// 编辑调拨指令
        /// </summary>
        void Edit(TTTransferOrderEditDTO editDto);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 编辑调拨指令状态
        /// </summary>
        void UpdateSataus(TTTransferOrderEditDTO editDto);
#endif

        /// <summary>
        /// 删除调拨指令
        /// </summary>
        void delete(string ids);


        #region Physical Operation

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 申请单据
        /// </summary>
        string ApplyOrder(string id);                
#endif

        #endregion


        #region Detail

        /// <summary>
        /// 明细获取
        /// </summary>
        tt_transfer_order_detail GetDetail(string id, decimal lineID);

        /// <summary>
        /// 明细查询
        /// </summary>
        List<tt_transfer_order_detail> SearchDetail(SearchParameters searchParameters);

        /// <summary>
        /// 往调拨指令明细表插入明细信息
        /// </summary>
        void BatchCreateDetail(string orderID, List<TTTransferOrderDetailEditDTO> details);

        /// <summary>
        /// 创建调拨指令明细
        /// </summary>
        string CreateDetail(TTTransferOrderDetailEditDTO transferOrderDetailDTO);

        /// <summary>
        /// 编辑调拨指令明细
        /// </summary>
        void EditDetail(TTTransferOrderDetailEditDTO transferOrderDetailDTO);

        /// <summary>
        /// 删除调拨指令明细
        /// </summary>
        void deleteDetail(string id, List<decimal> lineIDs);


        #endregion

        #region 会触自动生成入库单

        /// <summary>
        /// Both take only the transfer order id and return nothing, so any generated document has
        /// to be read back from storage.
        /// </summary>
        void ReceiptHC(string id);
        void ShippingOrderHC(string id);

        #endregion

        #region 1655
        /// <summary>
        /// 查询fromwh对应的货主的库存
        /// </summary>
        List<InvTransferDataQueryDTO> QueryWhInvByWh(SearchParameters serachpara, string TargetOwnerID);



        #endregion

        /// <summary>
        /// The id is the only input and nothing is returned.
        /// </summary>
        void GenralReceiptByYCShippingOrder(string id);
    }
}
