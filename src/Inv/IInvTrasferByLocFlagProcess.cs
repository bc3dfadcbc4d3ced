using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// Call InitData first, then set inventories and details, then confirm the transfer.
    /// </summary>
    public interface IInvTrasferByLocFlagProcess
    {
        /// <summary>
        /// 初始化数据
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="datas"></param>
        void InitData(string orderId,IList datas);
        /// <summary>
        /// 设置可用于移库的库存
        /// </summary>
        /// <param name="invs"></param>
        void SetInventorys(List<vinventory> invs);
        /// <summary>
        ///  设置库存转换、移库详情的数据
        /// </summary>
        /// <param name="invTransferDetails"></param>
        void SetInvTransferDetails(List<InvTransferDetailEditDTO> invTransferDetails);
        /// <summary>
        /// 库存转换执行一键确认
        /// </summary>
        void InvTrasferOneKeyConfirm();
    }
}
