using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 跨境贸易包服务接口
    /// </summary>
    public interface ICBDService
    {

        /// <summary>
        /// 获取待复核数据
        /// </summary>
        /// <param name="TO_LPN_ID">出库单拣选汇总页签TO_LPN_ID</param>
        /// <param name="IsReview">是否复核标记 2拣选、3复核</param>
        List<ShippingPickDetailWithCustomerQueryDTO> GetShippingPickingData(string TO_LPN_ID, bool IsReview, string LoadLoc);

        /// <summary>
        /// 复核领域操作
        /// </summary>
        /// <param name="TO_LPN_ID">出库单页签【出库单页签】</param>
        /// <param name="CUSTOMER_ID">客户Id</param>
        /// <param name="BALE_CASE">捆扎标识</param>
        /// <param name="PICK_ID">拣选单页签【拣选字段】</param>
        void LpnReview(string TO_LPN_ID,string CUSTOMER_ID, string BALE_CASE, string PICK_ID);

        /// <summary>
        /// 取消单个拣选箱的复核
        /// </summary>
        /// <param name="TO_LPN_ID">出库单页签【出库单页签】</param> 
        /// <param name="PICK_ID">拣选单页签【拣选字段】</param> 
        /// <param name="SHIPPING_ORDER_ID">出库单号</param> 
        void CancelReview(string TO_LPN_ID, string PICK_ID, string SHIPPING_ORDER_ID);
        /// <summary>
        /// 根据查询参数查询拣选信息
        /// </summary>
        /// <param name="search">查询条件</param>
        /// <returns>拣选信息</returns>
        List<ShippingPickDetailWithCustomerQueryDTO> SearchPickInfos(SearchParameters search);
    }
}
