/*
 * Executes device-reported outbound pick tasks and then moves the picked LPNs through the
 * inherited gray-box LPN move, and it can also cancel the allocation behind pick tasks. DoExecute
 * filters the incoming picks against the optional ExecDetail, works out a quantity per pick,
 * groups the picks by shipping order and locks every order. It then bulk-loads order headers,
 * process rows, partners, transport, UDF data and the referenced order lines, and runs the shared
 * PickProcessor once per order. The order data reaches the processor through a
 * ShippingOrderRelatedData instance that is shared with it and re-registered for each order. Wave
 * ids seen while picking or cancelling are collected so that AfterExecute can recalculate wave
 * status, either inline or on a background task. Pick records produced by the processor accumulate
 * in pickedData, which GetPickedData exposes.
 */
using Quantum.Applications.BaseServicesRef;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.DataPrepare;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Outbound;
using static FunctionStatusProxyService.QuantumLockManagerProxy;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor
{
    /// <summary>
    /// base.DoExecute of GrayBoxLpnMoveProcessor is called only after picking has finished, to move
    /// the LPNs of the same picks.
    /// </summary>
    public class OutboundPickedProcessor : GrayBoxLpnMoveProcessor
    {
        /// <summary>
        /// Work context used to resolve every collaborator here; UpdateWave resolves its own
        /// context instead.
        /// </summary>
        private readonly IWmsWorkContext unity;
        /// <summary>
        /// One PickProcessor, configured once in the constructor and reused for every order in
        /// every Execute call.
        /// </summary>
        private readonly PickProcessor service;
        private readonly CrudRepositoryBase repo;
        /// <summary>
        /// Holds order data for this class and for both processors; each order is registered and
        /// filled right before its processor runs.
        /// </summary>
        private readonly ShippingOrderRelatedData relatedData;

        /// <summary>
        /// 波次单号列表
        /// </summary>
        private List<string> waveIds;

        /// <summary>
        /// 拣货过的信息
        /// </summary>
        private readonly List<shipping_pick_detail> pickedData;

        public OutboundPickedProcessor(IWmsWorkContext unity) : base(unity)
        {
            this.unity = unity;
            this.relatedData = unity.Resolve<ShippingOrderRelatedData>();
            this.repo = unity.Resolve<CrudRepositoryBase>();

            // The processor receives the same relatedData instance, so the data set per order in
            // Execute is what it works on, and it is configured with DisabledAutoCommit.
            this.service = unity.Resolve<PickProcessor>();
            this.service.IsUsedNewUpdateOrder = true;
            this.service.SetRelatedData(this.relatedData);
            this.service.SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true });
            this.service.DisabledAutoCommit();

            // Never cleared, so records from several Execute calls on one instance pile up here.
            pickedData = new List<shipping_pick_detail>();
        }

        /// <summary>
        /// 获取订单分配处理实例
        /// </summary>
        /// <returns></returns>
        private AllocationProcessor GetAllocationProcessor()
        {
            // A fresh AllocationProcessor is resolved on each call, wired to the same relatedData
            // with the same options as the pick processor.
            var service = this.unity.Resolve<AllocationProcessor>();
            service.IsUsedNewUpdateOrder = true;
            service.SetRelatedData(this.relatedData);
            service.SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true });
            service.DisabledAutoCommit();

            return service;
        }

        /// <summary>
        /// 异常校验
        /// </summary>
        /// <param name="taskDatas"></param>
        /// <returns></returns>
        private List<shipping_pick_detail> BeforeFilter(ITaskData[] taskDatas)
        {
            var picks = taskDatas as shipping_pick_detail[];

            // Without an ExecDetail every pick passes unfiltered.
            if (this.ExecDetail != null && picks != null && picks.Length > 0)
            {
                var parameters = new SearchParameters();
                // Builds a where-clause from the ExecDetail's fields; the TO_* fields are left out
                // because BeforePickExec later copies them onto the picks as destinations rather
                // than matching on them.
                CommonMethod.GetSqlWhereByModel<DeviceTaskDetailDTO, shipping_pick_detail>(parameters, this.ExecDetail,
                    notSearchFeilds: new List<string>
                        {"SKU_NAME", "TO_LOC", "TO_LPN_ID", "TO_CASE_ID"});

                // The clause is applied in memory to the supplied picks, not to the database.
                picks = picks
                    .ToList()
                    .AsQueryable()
                    .Where(parameters.QueryModel, "")
                    .ToArray();
            }

            return picks.ToList();
        }

        /// <summary>
        /// Picks of any other type become null after the cast, and the private Cancel returns at
        /// once on null.
        /// </summary>
        public override void Cancel(ITaskData[] taskDatas)
        {
            this.Cancel(taskDatas as shipping_pick_detail[]);
        }

        /// <summary>
        /// Tells the base class that a single device detail (ExecDetail) may drive execution.
        /// </summary>
        protected override bool IsSupportExecuteByDetail => true;

        /// <summary>
        /// 执行
        /// </summary>
        /// <param name="taskDatas"></param>
        protected override void DoExecute(ITaskData[] taskDatas)
        {
            var beforeExecPicks =
                this.BeforeFilter(taskDatas);

            // When nothing is left after filtering, neither picking nor the LPN move runs.
            if (beforeExecPicks == null || beforeExecPicks.Count() <= 0)
            {
                return;
            }

            // Picking must come first: BeforePickExec may overwrite TO_LOC, TO_LPN_ID and
            // TO_CASE_ID, and the LPN move then uses these same objects.
            this.Execute(beforeExecPicks);
            this.LpnMove(beforeExecPicks);
        }

        /// <summary>
        /// 执行拣货后cLpn移动
        /// </summary>
        /// <param name="picks"></param>
        private void LpnMove(List<shipping_pick_detail> picks)
        {
            // Only distinct LPN ids are checked, since several picks can share one LPN.
            this.CheckLpnUnique(picks.Select(n => n.LPN_ID).Distinct().ToList());

            var taskDatas = picks.ToArray();
            //执行cLpn移动
            base.DoExecute(taskDatas);
        }

        /// <summary>
        /// 执行前按执行数量进行处理
        /// </summary>
        /// <param name="picks"></param>
        /// <returns></returns>
        private Dictionary<shipping_pick_detail, decimal> BeforePickExec(List<shipping_pick_detail> picks)
        {
            // Quantities come from one of three sources, in this order: the ExecDetail, then
            // processData, then each pick's full ALLOCATED_QTY.
            if (this.ExecDetail != null)
            {
                decimal execQty = this.ExecDetail.EXECUTE_QTY;

                Dictionary<shipping_pick_detail, decimal> result = new Dictionary<shipping_pick_detail, decimal>();
                foreach (var item in picks)
                {
                    // In quantity mode EXECUTE_QTY is spread over the picks in list order. With
                    // EXECUTE_QTY 10 and picks allocated 6 and 8, the first gets 6 (4 left), the
                    // second gets 4 (0 left), and the loop stops.
                    if (this.isByQtyExec)
                    {
                        if (item.ALLOCATED_QTY > execQty)
                        {
                            result.Add(item, execQty);
                            execQty = 0m;
                        }
                        else
                        {
                            // A null ALLOCATED_QTY counts as 0, so such a pick gets 0 and takes
                            // nothing from the remaining quantity.
                            result.Add(item, item.ALLOCATED_QTY.GetValueOrDefault());
                            execQty -= item.ALLOCATED_QTY.GetValueOrDefault();
                        }
                    }

                    // A non-empty destination on the ExecDetail overrides the pick's own
                    // destination; empty values keep the pick's own.
                    if (!CommonMethod.CheckIsNull(this.ExecDetail.TO_LOC))
                    {
                        item.TO_LOC = this.ExecDetail.TO_LOC;
                    }

                    if (!CommonMethod.CheckIsNull(this.ExecDetail.TO_LPN_ID))
                    {
                        item.TO_LPN_ID = this.ExecDetail.TO_LPN_ID;
                    }

                    if (!CommonMethod.CheckIsNull(this.ExecDetail.TO_CASE_ID))
                    {
                        item.TO_CASE_ID = this.ExecDetail.TO_CASE_ID;
                    }

                    // Outside quantity mode nothing was added above, so each pick gets its whole
                    // allocated quantity.
                    if (!result.ContainsKey(item))
                    {
                        result.Add(item, item.ALLOCATED_QTY.GetValueOrDefault());
                    }

                    // Picks after the one that used up the quantity are left out of the result,
                    // and so are not picked. If the picks' total is below EXECUTE_QTY, the
                    // remainder is not used.
                    if (this.isByQtyExec && execQty == 0m)
                    {
                        break;
                    }
                }

                return result;
            }

            // Only reached without an ExecDetail; an empty processData result falls through to
            // full allocated quantities.
            var processDatas = this.GenerateProcessData(picks);
            if (processDatas.Count > 0)
            {
                return processDatas;
            }

            return picks.ToDictionary(k => k, v => v.ALLOCATED_QTY.GetValueOrDefault());
        }

        private Dictionary<shipping_pick_detail, decimal> GenerateProcessData(List<shipping_pick_detail> tasks)
        {
            if (this.processData == null)
            {
                return new Dictionary<shipping_pick_detail, decimal>();
            }

            var result = new Dictionary<shipping_pick_detail, decimal>();

            foreach (var item in processData)
            {
                // Entries with a zero quantity are skipped, so their picks are not executed.
                if (item.Value == decimal.Zero)
                {
                    continue;
                }

                var detail = item.Key;

                // A processData entry maps to a pick by ORDER_ID = SHIPPING_ORDER_ID and DETAIL_ID
                // = PICK_ID; entries with no matching pick are dropped.
                var pick = tasks
                    .FirstOrDefault(n => n.SHIPPING_ORDER_ID == detail.ORDER_ID && n.PICK_ID == detail.DETAIL_ID);

                if (pick != null)
                {
                    // Two entries that resolve to the same pick make Add throw.
                    result.Add(pick, item.Value);
                }
            }

            return result;
        }

        /// <summary>
        /// 执行
        /// </summary>
        /// <param name="picks">拣货任务</param>
        private void Execute(List<shipping_pick_detail> picks)
        {
            // Only picks that got a quantity (the dictionary keys) are grouped and executed.
            var pickDatas = this.BeforePickExec(picks);
            // 按订单分组
            var pickGroupData = pickDatas.Keys
                .GroupBy(n => n.SHIPPING_ORDER_ID)
                .ToArray();

            // A "Pick" lock manager scoped to the current warehouse; the finally block always
            // disposes it, even when an order fails.
            var quantumLocker = GetQuantumLockManager("Pick");
            try
            {
                // 设置仓库ID
                quantumLocker.SetWhId(CommonMethod.GetWhGid(this.unity));
                // 获取订单
                var orderIds = pickGroupData.Select(n => n.Key).ToList();

                //加锁
                foreach (var item in orderIds)
                {
                    // One lock per order, all taken before any order is processed and all held
                    // until Dispose.
                    quantumLocker.Init(item);
                    quantumLocker.Lock();
                }

                // Reset on every call, so AfterExecute sees only the waves from the latest Execute
                // or Cancel.
                this.waveIds = new List<string>(orderIds.Count);

                // 查订单相关信息
                OutboundDataPrepare dataPrepare = this.unity.Resolve<OutboundDataPrepare>();
                // These empty lists are filled by dataPrepare.Init below and then split up per
                // order in the loop.
                List<shipping_order> allOrder = new List<shipping_order>();
                List<shipping_process> allProcess = new List<shipping_process>();
                List<shipping_process_list> allProcessList = new List<shipping_process_list>();
                List<shipping_trade_partner> allShippingPartner = new List<shipping_trade_partner>();
                List<shipping_transport> allShippingTransport = new List<shipping_transport>();
                List<shipping_udf> allShippingUdf = new List<shipping_udf>();

                // 按订单生成查询参数
                SearchParameters detailParameterSearch = CommonMethod.BuildSearchParameters(
                    pickGroupData
                        .Select(n => new SearchDetailParameter()
                        {
                            Id = n.Key,
                            LineIds = n.Select(m => m.ORDER_LINE_ID.GetValueOrDefault()).Distinct().ToList()
                        }).ToList(), "SHIPPING_ORDER_ID", "LINE_ID"
                );
                // 按订单查明细
                var allOrderDetail = this.repo.GetByPage<shipping_order_detail>(detailParameterSearch).ToList();

                // 数据准备
                dataPrepare.Init(orderIds, allOrder, allProcess, allProcessList, allShippingPartner,
                    allShippingTransport, allShippingUdf);

                // Order lines were fetched in one paged query covering every order together with
                // only the line ids its picks reference, so each order gets just those lines.
                foreach (var pickGroup in pickGroupData)
                {
                    string orderId = pickGroup.Key;
                    // Registering comes before SetData so the data is stored for this order. The
                    // null arguments leave those parts of the related data unset.
                    this.relatedData.Register(orderId);

                    this.relatedData.SetData(
                        allOrder.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                        allProcess.FirstOrDefault(n => n.ORDER_ID == orderId),
                        allProcessList.Where(n => n.ORDER_ID == orderId).ToList(), null,
                        allOrderDetail.Where(n => n.SHIPPING_ORDER_ID == orderId).ToList(), null, null,
                        allShippingPartner.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                        allShippingTransport.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                        allShippingUdf.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId));

                    // The processor gets only this order's picks, each with the quantity chosen in
                    // BeforePickExec.
                    this.service.SetProcessData(pickGroup.ToList().ToDictionary(k => k, v => pickDatas[v]));

                    this.service.Exceute(orderId);

                    //拣货记录
                    this.pickedData.AddRange(this.service.PickDetails);

                    // 存储订单与波次关系
                    if (this.service.Order != null && !string.IsNullOrEmpty(this.service.Order.WAVE_ID)
                                                   && !this.waveIds.Contains(this.service.Order.WAVE_ID))
                    {
                        // Each wave id is kept once, however many orders point to it.
                        this.waveIds.Add(this.service.Order.WAVE_ID);
                    }
                }
            }
            finally
            {
                quantumLocker.Dispose();
            }
        }

        public List<shipping_pick_detail> GetPickedData()
        {
            return this.pickedData;
        }

        /// <summary>
        /// 取消分配
        /// </summary>
        /// <param name="picks">要取消分配的拣货任务</param>
        private void Cancel(shipping_pick_detail[] picks)
        {
            // Null or empty input does nothing: no lock is taken and no processor is resolved.
            if (picks == null || picks.Length <= 0)
            {
                return;
            }

            AllocationProcessor service = this.GetAllocationProcessor();

            // 按订单分组
            var pickGroupData = picks.GroupBy(n => n.SHIPPING_ORDER_ID).ToArray();

            // The "CancelAllocate" lock name keeps these locks apart from the "Pick" locks that
            // Execute uses.
            var quantumLocker =
                GetQuantumLockManager("CancelAllocate");
            try
            {
                // 设置仓库ID
                quantumLocker.SetWhId(CommonMethod.GetWhGid(this.unity));
                // 获取订单
                var orderIds = pickGroupData.Select(n => n.Key).ToList();

                //加锁
                foreach (var item in orderIds)
                {
                    quantumLocker.Init(item);
                    quantumLocker.Lock();
                }

                // This replaces any wave ids collected by an earlier Execute on this instance.
                this.waveIds = new List<string>(orderIds.Count);

                // 查订单相关信息
                OutboundDataPrepare dataPrepare = unity.Resolve<OutboundDataPrepare>();
                List<shipping_order> allOrder = new List<shipping_order>();
                List<shipping_process> allProcess = new List<shipping_process>();
                List<shipping_process_list> allProcessList = new List<shipping_process_list>();
                List<shipping_trade_partner> allShippingPartner = new List<shipping_trade_partner>();
                List<shipping_transport> allShippingTransport = new List<shipping_transport>();
                List<shipping_udf> allShippingUdf = new List<shipping_udf>();

                // 按订单生成查询参数
                SearchParameters detailParameterSearch = CommonMethod.BuildSearchParameters(
                    pickGroupData.Select(n => new SearchDetailParameter()
                    {
                        Id = n.Key,
                        LineIds = n.Select(m => m.ORDER_LINE_ID.GetValueOrDefault()).Distinct().ToList()
                    }).ToList(), "SHIPPING_ORDER_ID", "LINE_ID"
                );
                // 按订单查明细
                var allOrderDetail = this.repo.GetByPage<shipping_order_detail>(detailParameterSearch).ToList();

                // 数据准备
                dataPrepare.Init(orderIds, allOrder, allProcess, allProcessList, allShippingPartner,
                    allShippingTransport, allShippingUdf);

                foreach (var pickGroup in pickGroupData)
                {
                    string orderId = pickGroup.Key;
                    this.relatedData.Register(orderId);

                    this.relatedData.SetData(
                        allOrder.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                        allProcess.FirstOrDefault(n => n.ORDER_ID == orderId),
                        allProcessList.Where(n => n.ORDER_ID == orderId).ToList(), null,
                        allOrderDetail.Where(n => n.SHIPPING_ORDER_ID == orderId).ToList(), null, null,
                        allShippingPartner.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                        allShippingTransport.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                        allShippingUdf.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId));

                    // Cancelling takes the picks themselves without quantities, so each pick is
                    // cancelled as a whole.
                    service.SetProcessData(pickGroup.ToList());

                    service.Cancel(orderId);

                    // 存储订单与波次关系
                    if (service.Order != null && !string.IsNullOrEmpty(service.Order.WAVE_ID)
                                              && !this.waveIds.Contains(service.Order.WAVE_ID))
                    {
                        this.waveIds.Add(service.Order.WAVE_ID);
                    }
                }
            }
            finally
            {
                quantumLocker.Dispose();
            }
        }

        /// <summary>
        /// 执行后其它操作
        /// </summary>
        /// <param name="isRunAsync"></param>
        public override void AfterExecute(bool isRunAsync = false)
        {
            // 重新计算波次状态
            if (this.waveIds != null && this.waveIds.Count > 0)
            {
                // The asynchronous path passes waveIds as state; UpdateWave takes the context of
                // the running task rather than this.unity.
                if (isRunAsync)
                {
                    TaskContextExtensions.RunAsync(new TaskContextWithWh(this.unity),
                        new Action<object, IWmsWorkContext>((ids, taskUnity) => this.UpdateWave(ids as IEnumerable<string>)),
                        this.waveIds);
                }
                else
                {
                    // The synchronous path runs on the caller's thread and context.
                    this.UpdateWave(this.waveIds);
                }
            }
        }

        /// <summary>
        /// The work context comes from QuantumContexts, so the same method works both inline and
        /// inside the background task.
        /// </summary>
        private void UpdateWave(IEnumerable<string> waveIds)
        {
            // 重新计算波次状态
            var taskUnity = QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
            try
            {
                OutboundCommonMethod commonMethod = taskUnity.Resolve<OutboundCommonMethod>();
                foreach (var waveId in waveIds)
                {
                    // Status is recalculated wave by wave; the empty first argument and the null
                    // pass no values for those parameters.
                    commonMethod.UpdateWaveStatus(string.Empty, waveId, null, taskUnity);
                }
            }
            catch (Exception e)
            {
                // Any exception ends the loop, skips the remaining waves and is only logged at
                // debug level, never rethrown.
                LogEx.LogDebug(e.Message);
            }
        }
    }
}
