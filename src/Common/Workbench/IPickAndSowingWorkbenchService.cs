/*
 * Extends the general workbench service with pick and sowing operations on orders. Data comes
 * through an IDataSourceFactory that is set on the service. Orders can be listed by
 * pick-and-sowing status, and detail rows by location group and SKU. Pick and PickAndSowing both
 * take SKU pick info and cancellations and return string lists. PickAndSowing takes grid-port
 * sowings instead of plain pick quantities, and an optional container LPN number.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataSource;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench
{
    /// <summary>
    /// 拣货和播种工作台
    ///订单维度。
    ///最终操作结果如果能实现拆单和合单，效果可能更好。
    ///当前只实现拆单
    /// </summary>
    public interface IPickAndSowingWorkbenchService : IWorkbenchService
    {
        void SetDataSourceFactory(IDataSourceFactory factory);

        /// <summary>
        /// When called with no status arguments, params passes an empty array rather than null.
        /// </summary>
        List< PickAndSowingWorkbenchOrderDTO> GetAll(params PickAndSowingWorkbenchStatus[] status);

        /// <summary>
        /// The filter query model is optional and defaults to null.
        /// </summary>
        List<OrderPickAndSowingDTO> GetDetails(string locGroup, string skuId, QueryModel filter = null);

        #region 正在拣货或提交中。
        /// <summary>
        /// 已在处理中（已竣工和处理中）的订单。
        /// </summary>
        List<string> ProcessingOrderIds { get; }
        /// <summary>
        /// 获取拣货竣工完成率。
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        decimal GetPickedCompleteRate(string orderId);

        /// <summary>
        /// 工作台启动
        /// </summary>
        void Launch();
        List<string> Pick(SkuPickDTO skuPickInfo, List<OrderPickQtyDTO> picks, List<OrderPickQtyDTO> cancelPicks);
        List<string> PickAndSowing(SkuPickDTO skuPickInfo, List<OrderSowingGridPortDTO> gridPortSowings, List<OrderPickQtyDTO> cancelPicks,string containerLpnNo = null);
        /// <summary>
        /// Takes a single grid port whose container is changed.
        /// </summary>
        void ChangeContainer(SowingGridPortDTO sowingGridPort);

        /// <summary>
        /// 检索订单所用箱号
        /// </summary>
        /// <param name="orderIds"></param>
        /// <returns></returns>
        List<shipping_container> SearchContainerByOrderId(List<string> orderIds);

        #endregion
    }
}
