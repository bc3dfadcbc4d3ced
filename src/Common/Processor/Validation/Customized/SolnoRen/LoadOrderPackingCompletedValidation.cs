/*
 * Blocks completing packing for a load order while any of its shipping orders is unfinished. The
 * shipping orders are found through the load's shipping containers and their details. The check
 * fails if any of those orders still has stockup details in New or PartStockup status, and
 * otherwise fails if an order's picked total exceeds what the container service reports in
 * containers. Each failure throws a BusinessException listing the offending order ids, and a load
 * with no containers passes.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Validation.Customized.SolnoRen
{
    /// <summary>
    /// 装载单装箱完成时的校验器
    /// </summary>
    public class LoadOrderPackingCompletedValidation : IValidation<load_order>
    {
        #region Fields

        private CrudRepositoryBase repo; // 仓储接口
        private IShippingContainerService containerService; // 出货容器服务

        #endregion

        #region Ctor

        /// <summary>
        /// 装载单装箱完成时的校验器 构造器
        /// </summary>
        /// <param name="containerService">出货容器服务</param>
        /// <param name="repo">仓储接口</param>
        public LoadOrderPackingCompletedValidation(CrudRepositoryBase repo, IShippingContainerService containerService)
        {
            this.repo = repo;
            this.containerService = containerService;
        }

        #endregion

        #region Methods

        /// <summary>
        /// 具体校验
        /// </summary>
        /// <param name="data">装载单数据</param>
        public void Valid(object data)
        {
            // A non-load_order argument becomes null through the cast and raises the same
            // ArgumentNullException as a null load.
            this.Valid(data as load_order);
        }

        /// <summary>
        /// 具体校验
        /// </summary>
        /// <param name="data">装载单数据</param>
        public virtual void Valid(load_order data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Valid is virtual so a subclass can run extra checks around this shared, protected
            // one.
            CheckAllOrderProcessCompleted(data);
        }

        /// <summary>
        /// 校验是否都已装箱完成
        /// </summary>
        /// <param name="data">装载单数据</param>
        protected void CheckAllOrderProcessCompleted(load_order data)
        {
            // 取到当前装载任务单下的出货容器及其出货单
            var shippingContainerIds = repo.GetQueryableByQuery<shipping_container>(n => n.LOAD_ID == data.LOAD_ID)
                .Select(n => n.SHIPPING_CONTAINER_ID).Distinct().ToList();
            // Only orders reached through this load's containers are checked, and orders without a
            // container detail on the load are not seen.
            var shippingOrderIds = repo.GetQueryableByQuery<shipping_container_detail>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID))
                .Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();

            // 取到待执行，部分备货的备货明细 并判断是否都已备货
            var inCompletedStauts = new int[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            // Stockup is checked before packing, so an order with open stockup is reported even if
            // its packing would also fail.
            var stockups = repo.GetQueryableByQuery<shipping_stockup_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && inCompletedStauts.Contains(n.STOCKUP_STATUS_SC))
                .Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            if (stockups.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]还有未执行完成的备货明细"), C.R("SHIPPING_ORDER_ID"), string.Join(",", stockups)));
            }

            // 取到出货单下的出货容器数量
            var containerQtys = containerService.GetShippingContainerQty(shippingOrderIds);
            // 取到订单的拣货量
            var dict = repo.GetQueryableByQuery<shipping_order>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID))
                .Select(n => new { n.SHIPPING_ORDER_ID, n.TOTAL_PICKED_QTY }).ToList();

            // 如果拣货量大于当前容器有的量的则表示还未装箱完成
            var orderIds = new List<string>();
            foreach (var order in dict)
            {
                // An order with no container quantity at all counts as not packed.
                if (!containerQtys.ContainsKey(order.SHIPPING_ORDER_ID))
                {
                    orderIds.Add(order.SHIPPING_ORDER_ID);
                }
                else
                {
                    // With 10 picked and 8 in containers the order is listed, while 10 or more in
                    // containers passes.
                    if (containerQtys[order.SHIPPING_ORDER_ID] < order.TOTAL_PICKED_QTY)
                    {
                        orderIds.Add(order.SHIPPING_ORDER_ID);
                    }
                }
            }

            // All unpacked orders are collected first so one exception names every one of them.
            if (orderIds.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]还有未装箱的拣货明细"), C.R("SHIPPING_ORDER_ID"), string.Join(",", orderIds)));
            }
        }

        #endregion
    }
}
