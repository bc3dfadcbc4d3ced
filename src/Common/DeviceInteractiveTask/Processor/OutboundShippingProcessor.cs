/*
 * Moves stocked-up outbound picks into the staging area through the shipping processor, then runs
 * the base gray box LPN move for the same picks. Picks are grouped by shipping order, each order
 * id is locked under the warehouse, and each group is executed with quantities derived from the
 * execute parameters. Wave ids of the processed orders are gathered in a field that AfterExecute
 * later reads to recompute wave status, either inline or on a background task. Cancel clears that
 * list and cancels the picks per order under its own lock.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor
{
    /// <summary>
    /// 备货移入暂存区
    /// </summary>
    public class OutboundShippingProcessor : GrayBoxLpnMoveProcessor
    {
        public OutboundShippingProcessor(IWmsWorkContext unity) : base(unity)
        {
            // The shipping order related data is resolved here and registered anew for each order
            // during execution.
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.relatedData = unity.Resolve<ShippingOrderRelatedData>();
            this.shippingAppService = unity.Resolve<ShippingAppService>();
            this.service = unity.Resolve<ShippingProcessor>();
        }

        IWmsWorkContext unity;
        ShippingProcessor service;
        CrudRepositoryBase repo;
        ShippingOrderRelatedData relatedData;
        /// <summary>
        /// Filled by Execute, reset to empty by Cancel, and read by AfterExecute.
        /// </summary>
        List<string> waveIds;
        ShippingAppService shippingAppService;

        protected override void DoExecute(ITaskData[] taskDatas)
        {
            // If the task data is not a shipping_pick_detail array, the cast yields null, and both
            // Execute and LpnMove return without doing anything.
            Execute(taskDatas as shipping_pick_detail[]);
            LpnMove(taskDatas);
        }

        private void LpnMove(ITaskData[] taskDatas)
        {
            //整托从备货至缓存区所有作业类型都要执行
            if (!(taskDatas is shipping_pick_detail[] picks) || picks.Length == 0)
            {
                return;
            }

            // The distinct LPN ids are checked before the base LPN move runs.
            CheckLpnUnique(picks.Select(n => n.LPN_ID).Distinct().ToList());
            base.DoExecute(taskDatas);
        }

        /// <summary>
        /// Splits the execute quantity over picks by PICKED_QTY. For example, EXECUTE_QTY 5 and
        /// picks of 3 and 4 give 3 and 2. When there is no execute detail, every pick keeps its
        /// PICKED_QTY, and a null quantity counts as 0.
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> BeforeExec(shipping_pick_detail[] picks)//更新执行明细的访编码和数量
        {
            if (ExecDetail != null)
            {
                var totalQty = ExecDetail.EXECUTE_QTY;
                var libs = new Dictionary<shipping_pick_detail, decimal>();
                foreach (var pick in picks)
                {
                    if (isByQtyExec)//根据条码执行，一个条码对应一个明细，如果总数大于条码数量明细数量取条码数量，否则取明细数量
                    {
                        if (pick.PICKED_QTY > totalQty)
                        {
                            libs.Add(pick, totalQty);
                            totalQty = 0;
                        }
                        else
                        {
                            libs.Add(pick, pick.PICKED_QTY ?? 0);
                            totalQty -= pick.PICKED_QTY ?? 0;
                        }
                    }

                    if (!ExecDetail.TO_LOC.CheckIsNull())
                    {
                        pick.TO_LOC = ExecDetail.TO_LOC;
                    }
                    if (!ExecDetail.TO_LPN_ID.CheckIsNull())
                    {
                        pick.TO_LPN_ID = ExecDetail.TO_LPN_ID;
                    }
                    if (!ExecDetail.TO_CASE_ID.CheckIsNull())
                    {
                        pick.TO_CASE_ID = ExecDetail.TO_CASE_ID;
                    }
                    // When not executing by quantity, this line is where each pick gets its full
                    // PICKED_QTY.
                    if (!libs.ContainsKey(pick))
                    {
                        libs.Add(pick, pick.PICKED_QTY ?? 0);
                    }

                    if (isByQtyExec && totalQty == 0)
                    {
                        break;
                    }
                }
                return libs;
            }
            else
            {
                return picks.ToDictionary(k => k, v => v.PICKED_QTY ?? 0);
            }
        }

        private void Execute(shipping_pick_detail[] picks)
        {
            if (picks == null || picks.Length == 0)
            {
                return;
            }

            var pickDatas = BeforeExec(picks);
            // Only the picks that BeforeExec kept are grouped, so picks after the loop's break are
            // not executed.
            var gs = pickDatas.Keys.GroupBy(n => n.SHIPPING_ORDER_ID).ToArray();

            using (var ockLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Shipping", null, null))
            {
                // Lock keys are scoped to the current warehouse.
                ockLock.SetWhId(CommonMethod.GetWhGid(unity));//加锁增加仓库

                #region lock
                var lockKeys = gs.Select(n => n.Key).ToList();
                // Every order id is locked before any order is processed, and all locks are held
                // until the using block ends.
                foreach (var key in lockKeys)
                {
                    ockLock.Init(key);
                    ockLock.Lock();
                }
                #endregion

                waveIds = new List<string>(lockKeys.Count);
                foreach (var gp in gs)
                {
                    var orderId = gp.Key;
                    // The related data is re-registered for each order and handed to the processor
                    // before that order's quantities are set and it executes.
                    relatedData.Register(orderId, null);
                    service.SetRelatedData(relatedData);
                    // Each pick in the group is paired with the quantity that BeforeExec assigned
                    // to it.
                    service.SetProcessData(gp.ToList().ToDictionary(k => k, v => pickDatas[v]));
                    service.Exceute(orderId);

                    // Each non-empty wave id is collected once, even when several orders share the
                    // same wave.
                    if (service.Order != null && !string.IsNullOrEmpty(service.Order.WAVE_ID) && !waveIds.Contains(service.Order.WAVE_ID))
                    {
                        waveIds.Add(service.Order.WAVE_ID);
                    }
                }
            }
        }

        public override void Cancel(ITaskData[] taskDatas)
        {
            Cancel(taskDatas as shipping_pick_detail[]);
        }

        private void Cancel(shipping_pick_detail[] picks)
        {
            // Cleared first, so an AfterExecute following a cancel updates no waves.
            waveIds = new List<string>();
            if (picks == null || picks.Length == 0)
            {
                return;
            }
            var gs = picks.GroupBy(n => n.SHIPPING_ORDER_ID).ToArray();

            // Cancellation locks each order id under a different lock name from the one Execute
            // uses.
            using (var ockLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("GetPackingCartonNo", null, null))
            {
                ockLock.SetWhId(CommonMethod.GetWhGid(unity));//加锁增加仓库

                #region lock
                var lockKeys = gs.Select(n => n.Key).ToList();
                foreach (var key in lockKeys)
                {
                    ockLock.Init(key);
                    ockLock.Lock();
                }
                #endregion

                foreach (var gp in gs)
                {
                    var orderId = gp.Key;
                    // Only the ids of this order's picks are passed on for cancellation.
                    var ids = gp.ToList().Select(x => x.PICK_ID).ToList();
                    shippingAppService.CancelShippingAsPossible(orderId, null, ids);
                }
            }
        }

        public override void AfterExecute(bool isRunAsync = false)
        {
            // Does nothing when Execute found no wave.
            if (waveIds != null && waveIds.Count > 0)
            {
                if (isRunAsync)
                {
                    // The wave id list is passed in as the task's state object and cast back
                    // inside the delegate.
                    new TaskContextWithWh(unity).RunAsync((ids, taskUnity) => { UpdateWave(ids as IEnumerable<string>); }, waveIds);
                }
                else
                {
                    UpdateWave(waveIds);
                }
            }
        }
        /// <summary>
        /// Recomputes each wave's status with the current work context, as OutboundPickedProcessor
        /// does; a failure is only logged.
        /// </summary>
        private void UpdateWave(IEnumerable<string> waveIds)
        {
            // Resolves services from the work context that is current when the method runs, which
            // on the async path is the background task's context.
            var taskUnity = global::QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
            try
            {
                var commonMethod = taskUnity.Resolve<SCM.WMS7.Service.Outbound.OutboundCommonMethod>();
                foreach (var waveId in waveIds)
                {
                    // The first argument is an empty string and the wave id is the only real key
                    // passed in.
                    commonMethod.UpdateWaveStatus(string.Empty, waveId, null, taskUnity);
                }
            }
            catch (Exception e)
            {
                Quantum.FrameWorkCore.Log.LogEx.LogDebug(e.Message);
            }
        }
    }
}
