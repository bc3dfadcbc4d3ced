/*
 * Confirms whole-pallet stockup picks for outbound orders, then moves the picked LPNs through the
 * inherited LPN-move step. DoExecute runs Execute, which locks every shipping order. For each
 * order line it turns the stockup details into pick rows through the stockup processor, trims them
 * in BeforeExec, and then runs allocation and pick for the order. Picked rows build up in
 * pickedData, which GetPickedData returns, and the waves touched are kept in waveIds so that
 * AfterExecute can recompute wave status, either inline or on a background task. SetToInvKey has
 * to be called before execution for the target inventory key to reach the pick details.
 */
using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using static FunctionStatusProxyService.QuantumLockManagerProxy;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;
using StockupProcessor = SCM.WMS7.Service.Common.Processor.StockupProcessor;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor
{
    /// <summary>
    /// 出库单整托拣货处理器
    /// </summary>
    public partial class OutboundStockupPickedProcessor : GrayBoxLpnMoveProcessor
    {
        /// <summary>
        /// Keeps its own reference to the work context as well as passing it to the base, because
        /// Execute and AfterExecute use it for the warehouse id and the background task; pickedData
        /// starts empty and is only appended to later.
        /// </summary>
        public OutboundStockupPickedProcessor(IWmsWorkContext unity) : base(unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            this.stockupProc = unity.Resolve<StockupProcessor>();
            this.allocationProc = unity.Resolve<AllocationProcessor>();
            this.pickProc = unity.Resolve<PickProcessor>();
            this.pickedData = new List<shipping_pick_detail>();
        }

        private IWmsWorkContext unity;
        private StockupProcessor stockupProc;
        private AllocationProcessor allocationProc;
        private PickProcessor pickProc;
        private CrudRepositoryBase repo;
        private CacheShippingOrderRelatedData relatedData;
        private List<string> waveIds;
        private List<shipping_pick_detail> pickedData;
        private InvKeyDTO _toInvKey;
        protected override bool IsSupportExecuteByDetail
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Picking runs before the LPN move; if the task data is not a shipping_stockup_detail
        /// array, the as-cast yields null, Execute returns at once and LpnMove does nothing.
        /// </summary>
        protected override void DoExecute(SCM.WMS7.Model.TaskData.ITaskData[] taskDatas)
        {
            Execute(taskDatas as shipping_stockup_detail[]);
            LpnMove(taskDatas);
        }

        private void LpnMove(SCM.WMS7.Model.TaskData.ITaskData[] taskDatas)
        {
            var tasks = taskDatas as shipping_stockup_detail[];
            if (tasks == null || tasks.Length == 0)
            {
                return;
            }
            // Each distinct LPN in the batch is checked once by CheckLpnUnique before the
            // inherited move logic runs on the same task array.
            CheckLpnUnique(tasks.Select(n => n.LPN_ID).Distinct().ToList());
            var lpnMoveTasks = taskDatas;
            base.DoExecute(lpnMoveTasks);
        }

        /// <summary>
        /// 拣货数据前置验证处理
        /// </summary>
        /// <param name="picks">拣货集合</param>
        /// <returns>返回拣货集合</returns>

        private List<ShippingWaveStockupDTO> BeforeExec(List<ShippingWaveStockupDTO> picks)
        {
            // When a device execution detail is present, the picks are filtered and trimmed
            // against it; when it is absent, quantities come from processData through
            // SetProcessData instead.
            if (ExecDetail != null)
            {
                // A zero execution quantity means nothing is picked, whether or not quantity mode
                // is on.
                if (ExecDetail.EXECUTE_QTY == 0)
                {
                    return new List<ShippingWaveStockupDTO>();
                }
                var results = new List<ShippingWaveStockupDTO>();
                foreach (var pick in picks)
                {
                    if (pick.PICKED_QTY == 0)
                        continue;
                    // In quantity mode EXECUTE_QTY acts as a budget spent in pick order: with a
                    // budget of 10 and picks of 6 and 7, the first keeps 6 and leaves 4, and the
                    // second is capped to 4 and leaves 0. Picks with zero quantity are skipped
                    // before they spend any budget.
                    if (isByQtyExec)
                    {
                        if (pick.PICKED_QTY > ExecDetail.EXECUTE_QTY)
                        {
                            pick.PICKED_QTY = ExecDetail.EXECUTE_QTY;
                            ExecDetail.EXECUTE_QTY = 0;
                        }
                        else
                        {
                            ExecDetail.EXECUTE_QTY -= pick.PICKED_QTY.GetValueOrDefault();
                        }
                    }
                    // The target LPN and case from the execution detail replace each kept pick's
                    // values only when CheckIsNull does not flag them.
                    if (!CommonMethod.CheckIsNull(ExecDetail.TO_LPN_ID))
                    {
                        pick.TO_LPN_ID = ExecDetail.TO_LPN_ID;
                    }

                    if (!CommonMethod.CheckIsNull(ExecDetail.TO_CASE_ID))
                    {
                        pick.TO_CASE_ID = ExecDetail.TO_CASE_ID;
                    }
                    results.Add(pick);
                    // Stops once the budget is used up, so any later picks are left out of the
                    // result.
                    if (isByQtyExec && ExecDetail.EXECUTE_QTY == 0)
                    {
                        break;
                    }
                }
                return results;
            }
            SetProcessData(picks);
            return picks;
        }

        /// <summary>
        /// 设置拣货数据
        /// </summary>
        /// <param name="tasks">拣货集合</param>
        private void SetProcessData(List<ShippingWaveStockupDTO> tasks)
        {
            // Without processData the generated quantities stand; each nonzero entry, matched by
            // order id and detail line id, overwrites PICKED_QTY on the first matching pick only.
            if (processData == null)
            {
                return;
            }
            foreach (var item in processData)
            {
                if (item.Value == 0)
                {
                    continue;
                }
                var detail = item.Key;
                var stock = tasks.FirstOrDefault(n => n.SHIPPING_ORDER_ID == detail.ORDER_ID && n.LINE_ID == detail.DETAIL_LINE_ID);
                if (stock != null)
                {
                    stock.PICKED_QTY = item.Value;
                }
            }
        }

        /// <summary>
        /// 拣货-按出库单、出库单行分组拣货，存储拣货数据到拣货单表和拣货细表
        /// </summary>
        /// <param name="stockups">整托拣货任务集合</param>
        private void Execute(shipping_stockup_detail[] stockups)
        {
            if (stockups == null || stockups.Length == 0)
            {
                return;
            }
            // Tasks are grouped by shipping order, so each order's allocation and pick run once.
            var orderGroup = stockups.GroupBy(n => n.SHIPPING_ORDER_ID).ToArray();
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("Pick"))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                var orderId = orderGroup.Select(n => n.Key).ToList();
                foreach (var x in orderId)
                {
                    // Every order is locked before any is processed, and all the locks stay held
                    // until the using block disposes the manager after the last order.
                    lockManager.Init(x);
                    lockManager.Lock();
                }
                // waveIds is replaced on each call, so AfterExecute sees only the waves from the
                // latest Execute.
                waveIds = new List<string>(orderId.Count);

                foreach (var group in orderGroup)
                {
                    var orderId2 = group.Key;
                    relatedData.Register(orderId2, default);
                    var lineGroups = group.GroupBy(n => n.ORDER_LINE_ID);
                    var allPickDetails = new List<ShippingPickDetailQueryDTO>();
                    var allPicks = new List<ShippingWaveStockupDTO>();
                    foreach (var lineGroup in lineGroups)
                    {
                        var lineId = lineGroup.Key;
                        // Stockup process data must be set for this order and line before
                        // GenerateStockupPickDetails runs; a null line id is passed as 0.
                        stockupProc.SetProcessData(orderId2, lineId.GetValueOrDefault(), true, true);
                        var picks = BeforeExec(stockupProc.GenerateStockupPickDetails(lineGroup.ToList()));
                        // Lines whose picks were all filtered out add nothing to either list.
                        if (picks.Any())
                        {
                            allPicks.AddRange(picks);
                            allPickDetails.AddRange(stockupProc.GeneratePickDetail(picks));
                        }
                    }
                    // When SetToInvKey was called, the target inventory key is copied onto every
                    // pick detail with the TO_ prefix before allocation.
                    if (_toInvKey != null)
                    {
                        allPickDetails.ForEach(p => p.Extend(_toInvKey, "TO_"));
                    }
                    // Allocation has to run first, because its PickDetails are what the pick
                    // processor consumes and what GetPickedData later returns.
                    allocationProc.SetProcessData(allPickDetails);
                    allocationProc.Exceute(orderId2);
                    pickProc.SetStockups(allPicks, null);
                    pickProc.SetProcessData(allocationProc.PickDetails);
                    pickProc.Exceute(orderId2);
                    pickedData.AddRange(allocationProc.PickDetails);
                    // Each wave id is recorded once, however many orders share it.
                    if (pickProc.Order != null && !string.IsNullOrEmpty(pickProc.Order.WAVE_ID) && !waveIds.Contains(pickProc.Order.WAVE_ID))
                    {
                        waveIds.Add(pickProc.Order.WAVE_ID);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live list, not a copy; it grows across every Execute call on this instance.
        /// </summary>
        public List<shipping_pick_detail> GetPickedData()
        {
            return pickedData;
        }

        /// <summary>
        /// 取消
        /// </summary>
        public override void Cancel(SCM.WMS7.Model.TaskData.ITaskData[] taskDatas)
        {
            Cancel(taskDatas as shipping_stockup_detail[]);
        }

        /// <summary>
        ///执行后操作
        /// </summary>
        public override void AfterExecute(bool isRunAsync = false)
        {
            // Returns without work when no wave was collected.
            if (StringHelper.IsEmpty(waveIds))
            {
                return;
            }
            if (isRunAsync)
            {
                // The wave list is passed as task state and cast back inside the delegate.
                new TaskContextWithWh(unity).RunAsync((ids, taskUnity) => UpdateWave(ids as IEnumerable<string>), waveIds);
            }
            else
            {
                UpdateWave(waveIds);
            }
        }

        public void SetToInvKey(InvKeyDTO ToInvKey)
        {
            _toInvKey = ToInvKey;
        }

        /// <summary>
        /// Writes one event log entry per shipping order, pairing a JSON body of the order id and
        /// warehouse gid with the raw order id, tagged with the current user, the session and the
        /// warehouse.
        /// </summary>
        private void SendOrderPickedMessage(IWmsWorkContext unity, IEnumerable<string> shippingOrderIds)
        {
            DTO_LOGIN_USER_INFO userInfo = Utility.GetLoginUser();
            string sessionId = Utility.GetUserSessionID();
            var whGid = CommonMethod.GetWhGid(unity);
            MessageTool.SaveEventLogs("WMS",
                "出库单拣货",
                shippingOrderIds.Select(shippingOrderId => new Tuple<string, string>(new
                {
                    shippingOrderId,
                    whGid
                }.JsonSerializer(false), shippingOrderId)).ToList(),
                userInfo,
                sessionId, whGid: whGid, lgort: CommonMethod.GetWh(unity));
        }
        /// <summary>
        /// Recomputes each wave's status with the current work context, as OutboundPickedProcessor
        /// does; a failure is only logged.
        /// </summary>
        private void UpdateWave(IEnumerable<string> waveIds)
        {
            // Takes services from whatever work context is current when it runs, not from the
            // unity field, so on the background path they come from the task's context.
            var taskUnity = global::QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
            try
            {
                var commonMethod = taskUnity.Resolve<SCM.WMS7.Service.Outbound.OutboundCommonMethod>();
                foreach (var waveId in waveIds)
                {
                    // The whole loop sits inside the try, so an exception on one wave skips all
                    // the waves after it.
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
