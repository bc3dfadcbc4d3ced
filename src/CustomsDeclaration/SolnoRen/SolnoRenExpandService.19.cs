namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Quantum.Framework;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.ApplicationService;
    using SCM.WMS7.Service.Outbound;

    /// <summary>
    /// 扩展服务
    /// </summary>
    public partial class SolnoRenExpandService : BaseService, IAppService
    {
        /// <summary>
        /// 将拣货明细挂到出库容器
        /// </summary>
        /// <param name="shippingContainerId">出库容器Id</param>
        /// <param name="pickDetailsDic">拣货数量</param>
        /// <param name="pickDetails">拣货明细</param>
        private void AttachPickDetailsToContainer(string shippingContainerId, Dictionary<string, decimal> pickDetailsDic, List<shipping_pick_detail> pickDetails)
        {
            var containerService = unity.Resolve<ShippingContainerService>();
            containerService.SetData(shippingContainerId, null, null, null, null, null, null);
            // The container id and the status check are set before the pick quantities are applied
            // and the lines attached.
            containerService.IsCheckStatus = true;
            containerService.SetPickDetails(pickDetailsDic);
            containerService.Attached(pickDetails, false);
            // All attach changes are saved in a single commit.
            unitofWork.Commit(true);
        }

        /// <summary>
        /// 取消复核或删除容器明细
        /// </summary>
        /// <param name="ShippingContainerId">出库容器Id</param>
        /// <param name="isCancel">是否取消</param>
        /// <param name="isDelete">是否删除</param>
        /// <param name="lineIds">容器明细行号</param>
        /// <exception cref="BusinessException"></exception>
        private void CancelOrDeleteContainer(string ShippingContainerId, string isCancel, string isDelete, List<decimal> lineIds)
        {
            var containerService = unity.Resolve<ShippingContainerService>();
            // Cancel and delete are independent: both run when both are "Y", cancel first. Any
            // other value skips that step.
            if (isCancel == "Y")
            {
                containerService.SetData(ShippingContainerId, null, null, null, null, null, null);
                containerService.CancelReview(null, true);
                containerService.CancelPickToNew();
            }
            if (isDelete == "Y")
            {
                var containerDetails = containerService.SearchDetail(CommonMethod.BuildSearchParameters(lineIds.Count,
                    new ConditionItem("SHIPPING_CONTAINER_ID", QueryMethod.Equal, ShippingContainerId),
                    new ConditionItem("LINE_ID", QueryMethod.StdIn, lineIds.Select(n => (decimal?)n).ToArray())));
                // This throws only when none of the line ids match. If only some match, the ones
                // found are deleted.
                if (containerDetails.Count == 0)
                {
                    throw new BusinessException(C.R("找不到对应的容器明细"));
                }
                var pickIds = containerDetails.Select(n => n.PICK_ID).ToArray();
                var pickDetails = repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID), true, false);
                containerService.DeleteShippingContainerDetail(ShippingContainerId, containerDetails, pickDetails);
            }
            // One commit covers both steps, and it also runs when neither flag is "Y".
            unitofWork.Commit(true);
        }

        /// <summary>
        /// 出库容器复核
        /// </summary>
        /// <param name="shippingContainerId">出库容器Id</param>
        /// <param name="length">长</param>
        /// <param name="width">宽</param>
        /// <param name="heigth">高</param>
        /// <param name="totalNetWgt">净重</param>
        /// <param name="totalGrossWgt">毛重</param>
        /// <param name="containerFlag">容器标记</param>
        private void ReviewShippingContainer(string shippingContainerId, decimal length, decimal width, decimal heigth, decimal totalNetWgt, decimal totalGrossWgt, string containerFlag)
        {
            var containerService = unity.Resolve<ShippingContainerService>();
            containerService.SetData(shippingContainerId, null, null, null, null, null, null);
            containerService.SetExtendInfo(new ShippingContainerEditDTO
            {
                LENGTH = length,
                WIDTH = width,
                HEIGHT = heigth,
                TOTAL_NET_WGT = totalNetWgt,
                TOTAL_GROSS_WGT = totalGrossWgt,
                CONTAINER_FLAG = containerFlag
            });
            containerService.Picked();
            // The status is set to Review before AllPcReview runs.
            containerService.Status = ShippingContainerStatus.Review;
            containerService.AllPcReview("N", "N", "N", true, true);
            // The weights are written to the order as well as to the container.
            containerService.Order.TOTAL_NET_WGT = totalNetWgt;
            containerService.Order.TOTAL_GROSS_WGT = totalGrossWgt;
            unitofWork.Commit(true);
        }

        /// <summary>
        /// 按出库单汇总明细及其容器信息
        /// </summary>
        /// <param name="shippingDetails">出库明细</param>
        /// <param name="shippingContainers">出库容器</param>
        /// <param name="Orders">出库单</param>
        /// <returns></returns>
        private List<object> GetOrderInfo(List<v_shipping_detail_list> shippingDetails, List<shipping_container> shippingContainers, IQueryable<v_shipping_list> Orders)
        {
            return shippingDetails.GroupBy(x => x.SHIPPING_ORDER_ID).Select(x =>
            {
                // A container belongs to an order when SCONTAINER_UDF19 holds the order id, and
                // only the first match is used. With no match IS_PACKED is "N" and the container
                // fields are null.
                var container = shippingContainers.FirstOrDefault(c => c.SCONTAINER_UDF19 == x.Key);
                return new
                {
                    SHIPPING_ORDER_ID = x.Key,
                    ORDER_QTY = x.Sum(a => a.ORDER_QTY),
                    IS_PACKED = container == null ? "N" : "Y",
                    SHIPPING_CONTAINER_ID = container?.SHIPPING_CONTAINER_ID,
                    LPN_NO = container?.LPN_NO,
                    LOC_CONVERGE = container?.LOC_CONVERGE,
                    ORDER = Orders.FirstOrDefault(y => y.SHIPPING_ORDER_ID == x.Key),
                    DETAILS = x.ToList()
                };
            }).Cast<object>().ToList();
        }

        /// <summary>
        /// 分组汇总出库单数、数量及出库单信息
        /// </summary>
        /// <param name="group">出库明细分组</param>
        /// <param name="shippingContainers">出库容器</param>
        /// <param name="Orders">出库单</param>
        /// <returns></returns>
        private object GetGroupInfo(IGrouping<string, v_shipping_detail_list> group, List<shipping_container> shippingContainers, IQueryable<v_shipping_list> Orders)
        {
            return new
            {
                KEY = group.Key,
                ORDER_COUNT = group.Select(a => a.SHIPPING_ORDER_ID).Distinct().Count(),
                ORDER_QTY = group.Sum(y => y.ORDER_QTY),
                ORDERS = GetOrderInfo(group.ToList(), shippingContainers, Orders)
            };
        }

#if CANNOT_COMPILE // private, nothing calls it; the per-order stock-up pick OrderStockupPick it calls is not in the tree
        /// <summary>
        /// 按出库单逐单拣货
        /// </summary>
        /// <param name="OrderIds">出库单Id</param>
        /// <param name="WavePickDtos">拣货信息</param>
        /// <param name="stockups">备货信息</param>
        private void PickShippingOrders(List<string> OrderIds, List<WavePickDTO> WavePickDtos, List<ShippingWaveStockupDTO> stockups)
        {
            foreach (var shippingOrderId in OrderIds)
            {
                // When no WavePickDTO exists for the order, null is passed on. Orders are picked
                // in the order of OrderIds.
                var WavePickDto = WavePickDtos.Where(x => x.SHIPPING_ORDER_ID == shippingOrderId)
                    .FirstOrDefault();
                var orderStockups = stockups.Where(x => x.SHIPPING_ORDER_ID == shippingOrderId).ToList();
                OrderStockupPick(shippingOrderId, orderStockups, true, WavePickDto);
            }
        }
#endif

        /// <summary>
        /// 拣货后更新波次状态
        /// </summary>
        /// <param name="waveId">波次Id</param>
        /// <param name="taskUnity"></param>
        private void UpdateWaveStatusAfterPick(string waveId, IWmsWorkContext taskUnity)
        {
            taskUnity.Resolve<OutboundCommonMethod>().UpdateWaveStatus("", waveId, null, taskUnity, true);
        }

        /// <summary>
        /// 拣货明细记录检索号
        /// </summary>
        /// <param name="p">拣货明细</param>
        /// <param name="WavePickDto">拣货信息</param>
        private void SetPickSegmentNo(ShippingPickDetailQueryDTO p, WavePickDTO WavePickDto)
        {
            p.PICK_UDF1 = WavePickDto.SEGMENT_NO.Plain(100, ",");
        }

        /// <summary>
        /// 按分配数量给拣货明细分段记录检索号
        /// </summary>
        /// <param name="p">拣货明细</param>
        /// <param name="WavePickDto">拣货信息</param>
        /// <param name="index">当前检索号位置</param>
        private void SetPickSegmentNoRange(ShippingPickDetailQueryDTO p, WavePickDTO WavePickDto, ref int index)
        {
            var count = p.ALLOCATED_QTY.ToIntNum();
            // Consecutive pick details take consecutive slices of SEGMENT_NO. Allocations of 2
            // then 3 take items 0–1 and 2–4. GetRange throws if the slice runs past the end of the
            // list.
            p.PICK_UDF1 = string.Join(",", WavePickDto.SEGMENT_NO.GetRange(index, count));
            index += count;
        }

        /// <summary>
        /// 重置出库明细用于新出库单
        /// </summary>
        /// <param name="d">新出库单明细</param>
        /// <param name="orderDetails">原出库单明细</param>
        /// <param name="newOrder">新出库单</param>
        private void ResetDetailForNewOrder(ShippingOrderDetailEditDTO d, List<shipping_order_detail> orderDetails, ShippingOrderEditDTO newOrder)
        {
            d.ORDER_STATUS_SC = OrderStatus.New.ToString();
            d.STOCKUP_STATUS_SC = OrderStockupStatus.New.ToString();
            // The new line carries only the part not yet stocked up, so this must run before
            // STOCKUP_QTY is zeroed below. Ordered 10 with 6 stocked gives a new line of 4.
            d.ORDER_QTY = d.ORDER_QTY - d.STOCKUP_QTY;
            d.STOCKUP_QTY = 0;
            d.ALLOCATED_QTY = 0;
            d.PICKED_QTY = 0;
            d.SHIPPED_QTY = 0;
            d.CREATED_BY = "";
            d.CREATED_DATE = null;
            d.UPDATED_BY = "";
            d.UPDATED_DATE = null;
            // The source line is matched by LINE_ID so its lot and udf data are copied onto the
            // new line.
            var orderDetail = orderDetails.FirstOrDefault(x => x.LINE_ID == d.LINE_ID);
            WmsAutoMapper.Mapper.Map(orderDetail.shipping_detail_lot, d);
            WmsAutoMapper.Mapper.Map(orderDetail.shipping_detail_udf, d);
            // This is set after the lot and udf mapping because those rows also carry
            // SHIPPING_ORDER_ID. It ensures the line points at the new order, not the source
            // order.
            d.SHIPPING_ORDER_ID = newOrder.SHIPPING_ORDER_ID;
        }

        /// <summary>
        /// 按备货状态处理原出库单明细：未备货删除，部分备货按备货数量收尾
        /// </summary>
        /// <param name="d">原出库单明细</param>
        /// <param name="shippingDetailUdfCrud"></param>
        /// <param name="shippingDetailLotCrud"></param>
        /// <param name="shippingOrderDerailCrud"></param>
        /// <param name="shipping_order_details">保留的明细</param>
        private void SettleOrderDetail(shipping_order_detail d,
            CrudRepository<shipping_detail_udf> shippingDetailUdfCrud,
            CrudRepository<shipping_detail_lot> shippingDetailLotCrud,
            CrudRepository<shipping_order_detail> shippingOrderDerailCrud,
            List<shipping_order_detail> shipping_order_details)
        {
            if (d.STOCKUP_STATUS_SC == OrderStockupStatus.New)
            {
                shippingDetailUdfCrud.Delete(x => x.SHIPPING_ORDER_ID == d.SHIPPING_ORDER_ID && x.LINE_ID == d.LINE_ID);
                shippingDetailLotCrud.Delete(x => x.SHIPPING_ORDER_ID == d.SHIPPING_ORDER_ID && x.LINE_ID == d.LINE_ID);
                shippingOrderDerailCrud.Delete(d);
                // A line with nothing stocked is removed, its udf and lot rows first. It is not
                // added to the kept list.
                return;
            }
            if (d.STOCKUP_STATUS_SC == OrderStockupStatus.PartStockup)
            {
                // The original line shrinks to what was stocked (10 ordered, 6 stocked becomes 6).
                // A partial picked or shipped status is then promoted only when that quantity
                // equals the stocked quantity.
                d.ORDER_QTY = d.STOCKUP_QTY;
                if (d.ORDER_STATUS_SC == OrderStatus.PartPicked && d.PICKED_QTY == d.STOCKUP_QTY)
                {
                    d.ORDER_STATUS_SC = OrderStatus.Picked;
                }
                if (d.ORDER_STATUS_SC == OrderStatus.PartShipped && d.SHIPPED_QTY == d.STOCKUP_QTY)
                {
                    d.ORDER_STATUS_SC = OrderStatus.Shipped;
                }
                d.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                shippingOrderDerailCrud.Update(d);
            }
            // Lines in any other stockup status are kept unchanged.
            shipping_order_details.Add(d);
        }

        /// <summary>
        /// 收货明细剩余可收数量是否足够
        /// </summary>
        /// <param name="x">收货明细</param>
        /// <param name="ReceivedQty">本次收货数量</param>
        /// <returns></returns>
        private static bool HasEnoughOpenQty(v_receipt_detail_list x, decimal ReceivedQty)
        {
            // Open quantity is ORIGINAL_QTY minus RECEIVED_QTY, and an exact match passes:
            // original 10, already received 7 leaves 3, so receiving 3 is allowed and 4 is not.
            return x.ORIGINAL_QTY - x.RECEIVED_QTY >= ReceivedQty;
        }
    }
}
