/*
 * Handles a completed LpnCarShipping device task from the EquipmentTask module by shipping the
 * shipping containers collected during base handling. The matcher accepts only completed tasks of
 * that type and module, and builds the event. The only place shippingContainerDatas is filled is
 * the ShippingContainerProcess override. Handle calls base.Handle first and then reads that list.
 * For each container, Handle ships its pick details per shipping order under a per-order lock,
 * then marks the container Shipped and runs the container shipping operation. Wave ids gathered on
 * the way are passed to the wave lifecycle in CommitAfterHandle. AssetsManagerContainerProcess
 * additionally writes load status "10" to the asset container.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UnityExtensions;
using Quantum.Framework.WorkContext._Core.Extensions;
using SCM.Contract.Log.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using FunctionStatusProxyService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO._Core.EventTrigger;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskEvent
{
    public class LpnCarShippingCompletedEventMatcher : EventMatcher
    {
        public override Func<EventArgs, bool> IsMatched
        {
            get
            {
                // All three tests must pass: the task is completed, its type is LpnCarShipping and
                // its module is EquipmentTask; any other case returns false.
                return args =>
                {
                    if (TheTaskIsCompleted(args))
                    {
                        if (args.Task.TASK_TYPE == nameof(DeviceTaskType.LpnCarShipping))
                        {
                            return args.Task.MODULE == nameof(Module.EquipmentTask);
                        }
                    }

                    return false;
                };
            }
        }

        public override Func<EventArgs, BaseEvent> BuildEvent
        {
            get
            {
                return args => new LpnCarShippingCompletedEvent(args);
            }
        }
    }

    public class LpnCarShippingCompletedEvent : LpnCarMoveCompletedEvent
    {
        /// <summary>
        /// Filled only by ShippingContainerProcess and read by Handle, so it holds whatever base
        /// handling passed to that hook before the check below.
        /// </summary>
        List<shipping_container> shippingContainerDatas;
        /// <summary>
        /// One entry is added per order group per container, so a wave shipped through several
        /// containers or orders appears more than once.
        /// </summary>
        List<string> waveIds;

        public LpnCarShippingCompletedEvent(EventArgs args) : base(args)
        {
            this.shippingContainerDatas = new List<shipping_container>();
            this.waveIds = new List<string>();
        }

        protected override void Handle()
        {
            // Runs first so that any ShippingContainerProcess calls it makes have already filled
            // shippingContainerDatas before the list is read.
            base.Handle();
            if (shippingContainerDatas.Any())
            {
                var shippingContainerIds = shippingContainerDatas.Select(x => x.SHIPPING_CONTAINER_ID).ToList();
                // One untracked query covers all containers and projects only three ids; later
                // filtering per container is done in memory on this list.
                var shippingContainerDetalis = dbContext.shipping_container_detail.AsNoTracking().Where(detail => shippingContainerIds.Contains(detail.SHIPPING_CONTAINER_ID))
                    .Select(detail => new
                    {
                        detail.PICK_ID,
                        detail.SHIPPING_ORDER_ID,
                        detail.SHIPPING_CONTAINER_ID
                    })
                    .ToList();
                var pickIds = shippingContainerDetalis.Select(x => x.PICK_ID).ToList();
                var shippingOrderIds = shippingContainerDetalis.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
                var shippingOrderDatas = dbContext.shipping_order.AsNoTracking().Where(order => shippingOrderIds.Contains(order.SHIPPING_ORDER_ID)).ToList();
                // Unlike the two queries above, this one is tracked by the context; its entities
                // are what the processors receive and what the Shipped check reads later.
                var pickDatas = dbContext.shipping_pick_detail.Where(pick => pickIds.Contains(pick.PICK_ID)).ToList();

                foreach (var shippingContainerData in this.shippingContainerDatas)
                {
                    this.AddLog($"出库容器[{shippingContainerData.SHIPPING_CONTAINER_ID}]执行发货");

                    {//拣货单发货
                        var containerPickIds = shippingContainerDetalis.Where(x => x.SHIPPING_CONTAINER_ID == shippingContainerData.SHIPPING_CONTAINER_ID).Select(x => x.PICK_ID).ToList();
                        var pickDetails = pickDatas.Where(x => containerPickIds.Contains(x.PICK_ID)).ToList();
                        // Picks are grouped by order within each container, so an order split over
                        // two containers is processed twice, once per container. For example,
                        // container C1 with P1 (order O1) and P2 (O2) gives two processor runs.
                        foreach (var pickGroup in pickDetails.GroupBy(x => x.SHIPPING_ORDER_ID).ToList())
                        {
                            var shippingOrderId = pickGroup.Key;
                            var order = shippingOrderDatas.FirstOrDefault(x => x.SHIPPING_ORDER_ID == shippingOrderId);
                            this.AddLog($"发货：出库订单[{shippingOrderId}],拣货Id[{string.Join(",", pickGroup.Select(x => x.PICK_ID).ToList())}]");
                            // The lock is keyed by "ShippingOrderProcessing" plus the order id and
                            // uses NoWait; disposing it at the end of the using block ends the
                            // order's locked section.
                            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing", shippingOrderId, lockCondition: QuantumLockManagerProxy.LockCondition.NoWait))
                            {
                                // 1000 * 60 * 30 = 1,800,000 is passed as the expiry.
                                lockManager.SetExpireTime(1000 * 60 * 30);
                                lockManager.SetWhId(this.currentWareHouse.WH_GID);
                                lockManager.Lock();
                                var processor = this.unityContainer.Resolve<ShippingProcessor>();
                                processor.IsUsedNewUpdateOrder = true;
                                processor.DisabledAutoCommit();
                                processor.SetOptions(new ShippingOrderOptions() { ProhibitUpdateOrder = false });
                                // Only this group's picks are passed, so the processor ships just
                                // what this container holds for the order.
                                processor.SetProcessData(pickGroup.ToList());
                                processor.Exceute(shippingOrderId);
                            }

                            if (!string.IsNullOrWhiteSpace(order.WAVE_ID))
                            {
                                this.waveIds.Add(order.WAVE_ID);
                            }
                        }

                        //出库容器发货
                        var shippingContainerService = this.unityContainer.Resolve<ShippingContainerService>();
                        shippingContainerService.SetData(shippingContainerData);
                        shippingContainerService.IsCheckStatus = false;
                        // True only when every pick detail of this container has ORDER_STATUS_SC
                        // equal to Shipped; it is also true when the container has no pick
                        // details, since All on an empty list is true.
                        var isAllPickDetailDone = pickDetails.All(x => x.ORDER_STATUS_SC == (int)OrderStatus.Shipped);
                        shippingContainerService.Status = OrderStatus.Shipped;
                        shippingContainerService.UpdateOrderStatus(OrderStatus.Shipped, isAllPickDetailDone);
                    }

                    // Runs once per container after its picks and status are handled, using
                    // operation type SHIPPING_CONTAINER and the event's unit of work; the code
                    // strings are passed unchanged.
                    this.unityContainer.Resolve<OutboundCommonMethod>().ShippingOrderOperationNew(shippingContainerData.SHIPPING_CONTAINER_ID, string.Empty,
                    "Outbound_000381", string.Empty, "OutboundInfoService_000377", this.unityContainer, null, operationType: "SHIPPING_CONTAINER", unitOfWorkWrap: this.unitOfWorkWarp);
                }
            }
        }

        protected override void CommitAfterHandle()
        {
            base.CommitAfterHandle();
            // Runs after commit, once per collected id in insertion order, repeats included.
            this.waveIds.ForEach(x =>
            {
                this.unityContainer.Resolve<WaveLifeCycleService>().WaveLifeCycle(x, null);
            });
        }

        protected override void AssetsManagerContainerProcess(container assetsManagerContainer)
        {
            base.AssetsManagerContainerProcess(assetsManagerContainer);
            // The code "10" is set on the asset container and queued for update in the event's
            // unit of work.
            assetsManagerContainer.CONTAINER_LOAD_STATUS_SC = "10";
            unitOfWorkWarp.Update(assetsManagerContainer);
        }

        protected override void ShippingContainerProcess(shipping_container container)
        {
            base.ShippingContainerProcess(container);
            // Base processing runs first, then the container is kept for Handle to ship.
            this.shippingContainerDatas.Add(container);
        }
    }
}
