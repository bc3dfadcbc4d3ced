/*
 * Checks a load order before it ships, and throws a BusinessException that lists the offending ids
 * as soon as one check fails. In shipping-container mode, every container of the load must first
 * be in Load status. Each shipping order on the load must then have no allocated quantity left and
 * at least its picked quantity in containers. In any other mode, each order must have no allocated
 * quantity left and a loaded quantity of at least its picked quantity. Exceute only runs Valid, so
 * the same checks also run when the class is used as a command processor.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Validation.Standard.LoadOrder
{
    /// <summary>
    /// 整合单出货校验
    /// (完成数量大于等于量)
    /// </summary>
    public partial class WholeOrderShippingValidation : IValidation<load_order>, ICommandProcessor<load_order>
    {
        Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        /// <summary>
        /// Used only in container mode, to read how much of each shipping order sits in shipping
        /// containers.
        /// </summary>
        IShippingContainerService containerService;

        public WholeOrderShippingValidation(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo, IShippingContainerService containerService)
        {
            this.repo = repo;
            this.containerService = containerService;
        }

        public void Valid(object data)
        {
            Valid(data as load_order);
        }

        public void Valid(load_order data)
        {
            if (data == null)
            {
                // A failed cast in the untyped overload also arrives here as null, so an input of
                // the wrong type throws rather than passing.
                throw new ArgumentNullException("data");
            }

            if (data.LOAD_MODE == LoadOrderMode.ShippingContainer)
            {
                // Container status is checked before order quantities, so unloaded containers are
                // reported even when the order quantities are also short.
                CheckAllShippingContainerLoaded(data);
                CheckAllOrderProcessCompleted(data);
            }
            else
            {
                //装车模式
                CheckAllOrderProcessLoadCompleted(data);
            }
        }

        /// <summary>
        /// 检查装车模式-稽核完成
        /// </summary>
        /// <param name="data"></param>
        private void CheckAllOrderProcessLoadCompleted(load_order data)
        {
            //获取Picked的数量,并检查是否已被分配清空
            List<string> shippingOrderIds = repo.GetQueryableByQuery<load_order_detail>(n => n.LOAD_ID == data.LOAD_ID).Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            // Runs before the quantity comparison, so orders that still hold allocated quantity
            // are reported on their own and never reach the loaded-versus-picked check.
            CheckOrderAllPicked(shippingOrderIds);

            //出货单Shipped数量
            var shippedQty = repo.GetQueryableByQuery<load_order_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).
                             Select(n => new { n.SHIPPING_ORDER_ID, n.LOAD_QTY }).GroupBy(n => n.SHIPPING_ORDER_ID).Select(n => new { SHIPPING_ORDER_ID = n.Key, LOAD_QTY = n.Sum(m => m.LOAD_QTY) }).ToDictionary(n => n.SHIPPING_ORDER_ID, m => m.LOAD_QTY.GetValueOrDefault());

            //Picked数量-就是Total出货单的数量
            var pickedQty = repo.GetQueryableByQuery<shipping_order>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).
                Select(n => new { n.SHIPPING_ORDER_ID, n.TOTAL_PICKED_QTY }).ToList();

            List<string> notLoadOut = new List<string>();

            foreach (var item in pickedQty)
            {
                // An order with no load rows at all has nothing loaded, so it is listed without
                // comparing quantities.
                if (!shippedQty.ContainsKey(item.SHIPPING_ORDER_ID))
                {
                    notLoadOut.Add(item.SHIPPING_ORDER_ID);
                    continue;
                }

                if (shippedQty[item.SHIPPING_ORDER_ID] < item.TOTAL_PICKED_QTY)
                {
                    notLoadOut.Add(item.SHIPPING_ORDER_ID);
                }
            }

            if (notLoadOut.Count > 0)
            {
                //亲爱的用户，出货订单 "{0}:{1}" 未完全下架，未完全下架的出货订单不能出货。
                throw new BusinessException(string.Format(C.R("Processor_Validation_Standard_LoadOrder_000001"), C.R("SHIPPING_ORDER_ID"), string.Join(",", notLoadOut)));
            }
        }

        /// <summary>
        /// 检查集装箱模式-订单处理完成: 订单已全部拣货, 且拣货箱里的数量不少于拣货数量
        /// </summary>
        private void CheckAllOrderProcessCompleted(load_order data)
        {
            List<string> shippingOrderIds = repo.GetQueryableByQuery<load_order_detail>(n => n.LOAD_ID == data.LOAD_ID).Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            CheckOrderAllPicked(shippingOrderIds);

            var containerQty = containerService.GetShippingContainerQty(shippingOrderIds);
            var pickedQty = repo.GetQueryableByQuery<shipping_order>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).
                Select(n => new { n.SHIPPING_ORDER_ID, n.TOTAL_PICKED_QTY }).ToList();
            // An order counts as incomplete when the container service returns no entry for it, or
            // a smaller quantity. For example, picked 12 with 10 in containers is listed.
            List<string> notCompleted = pickedQty.Where(n => !containerQty.TryGetValue(n.SHIPPING_ORDER_ID, out decimal qty) || qty < n.TOTAL_PICKED_QTY)
                .Select(n => n.SHIPPING_ORDER_ID).ToList();
            if (notCompleted.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("Processor_Validation_Standard_LoadOrder_000001"), C.R("SHIPPING_ORDER_ID"), string.Join(",", notCompleted)));
            }
        }

        /// <summary>
        /// 检查订单已全部拣货(分配数量已清空)
        /// </summary>
        private void CheckOrderAllPicked(List<string> shippingOrderIds)
        {
            // Collects the orders whose TOTAL_ALLOCATED_QTY is still above zero. If the id list is
            // empty, nothing matches and the check passes.
            List<string> notPicked = repo.GetQueryableByQuery<shipping_order>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && n.TOTAL_ALLOCATED_QTY > 0)
                .Select(n => n.SHIPPING_ORDER_ID).ToList();
            if (notPicked.Count > 0)
            {
                //亲爱的用户，出货订单 "{0}:{1}" 未完全下架，未完全下架的出货订单不能出货。
                throw new BusinessException(string.Format(C.R("Processor_Validation_Standard_LoadOrder_000001"), C.R("SHIPPING_ORDER_ID"), string.Join(",", notPicked)));
            }
        }

        /// <summary>
        /// 检查集装箱模式-集装箱装车完成
        /// </summary>
        /// <param name="data"></param>
        private void CheckAllShippingContainerLoaded(load_order data)
        {
            // Collects this load's containers whose status is anything other than Load.
            List<string> shippingContainerIds = repo.GetQueryableByQuery<shipping_container>(n => n.LOAD_ID == data.LOAD_ID && n.STATUS != ShippingContainerStatus.Load).
                    Select(n => n.SHIPPING_CONTAINER_ID).ToList<string>();

            if (shippingContainerIds.Count > 0)
            {
                //亲爱的用户，"{0}:{1}" 尚未进行装车操作，容器必须完成装载操作才允许完成出货，请检查！
                throw new BusinessException(string.Format(C.R("Processor_Validation_Customized_000004"), C.R("SHIPPING_CONTAINER_ID"), string.Join(",", shippingContainerIds)));
            }
        }

        /// <summary>
        /// Gives the command-processor interface the same behaviour as validation: it throws on the
        /// first failed check and otherwise does nothing.
        /// </summary>
        public void Exceute(load_order data)
        {
            Valid(data);
        }
    }
}
