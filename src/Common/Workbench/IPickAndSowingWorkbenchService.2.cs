/*
 * Pick-and-sowing workbench service extending IWorkbenchService. A data source factory comes in
 * through a setter; GetAll and GetDetails read order views by status or by location group and SKU;
 * GetPickedCompleteRate reports a per-order rate; Launch, Pick, PickAndSowing and ChangeContainer
 * drive the work, with the two pick methods returning string lists; SearchContainerByOrderId reads
 * shipping containers for given order IDs.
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
    public interface IPickAndSowingWorkbenchService : IWorkbenchService
    {
        /// <summary>
        /// Sets the data source factory; nothing in this contract reads it back, so implementations
        /// hold it for their own use.
        /// </summary>
        void SetDataSourceFactory(IDataSourceFactory factory);

        /// <summary>
        /// 获取分拣工作台中的订单明细
        /// 会创建SDR
        /// </summary>
        List<PickAndSowingWorkbenchOrderDTO> GetAll(params PickAndSowingWorkbenchStatus[] status);

        /// <summary>
        /// 通过货位组与商品ID获取分拣工作台订单详情
        /// </summary>
        List<OrderPickAndSowingDTO> GetDetails(string locGroup, string skuId, QueryModel filter = null);

        /// <summary>
        /// Get-only list of the order IDs the service reports as processing.
        /// </summary>
        List<string> ProcessingOrderIds { get; }

        /// <summary>
        /// 通过订单获取拣货完成率
        /// </summary>
        decimal GetPickedCompleteRate(string orderId);

        /// <summary>
        /// 启动波次
        /// 将订单加入分拣工作台
        /// 并生成对应的SDR
        /// 加载订单
        /// </summary>
        void Launch();

        /// <summary>
        /// 拣货
        /// 工作模式-订单分拣，容器分播：使用于大件商品分拣
        /// </summary>
        List<string> Pick(SkuPickDTO skuPickInfo, List<OrderPickQtyDTO> picks, List<OrderPickQtyDTO> cancelPicks);

        /// <summary>
        /// 拣选+分播
        /// 工作模式-订单分拣，固定式播种墙分播
        /// </summary>
        List<string> PickAndSowing(SkuPickDTO skuPickInfo, List<OrderSowingGridPortDTO> gridPortSowings, List<OrderPickQtyDTO> cancelPicks, string containerLpnNo = null);

        /// <summary>
        /// 使用新容器继续分播
        /// 工作模式-订单分拣，固定式播种墙分播 或者固定式播种墙分播
        /// </summary>
        void ChangeContainer(SowingGridPortDTO sowingGridPort);

        /// <summary>
        /// 通过订单ID获取对应的分播容器信息
        /// </summary>
        List<shipping_container> SearchContainerByOrderId(List<string> orderIds);
    }
}
