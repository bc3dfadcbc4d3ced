/*
 * Creates and cancels putaway tasks for a receipt's putaway details, and rolls the outcome up into
 * the order's putaway status. It also rebuilds putaway quantities and statuses from stored tasks.
 * Callers hand in cached receipt data with SetRelatedData, then either the details to process
 * (SetProcessData) or the task details to cancel (SetCancelProcessData), before the base flow
 * runs. Processor and CancelProcessor pass the task work to a separate detail processor that
 * shares this run's unit of work, and record which tasks belong to which detail in processData.
 * Repair works from freshly loaded data, fixing task statuses, then details, then the order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Helper;
using SCM.WMS7.Service.Common.Interface;
using SCM.WMS7.Service.Common.Processor.InboundDetailProceesor;
using SCM.WMS7.Service.Common.UnitofWork;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.Core;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor.Putaway
{
    /// <summary>
    /// 上架
    /// </summary>
    public class PutawayProcessor : InboundFlowAbstratorProcessor, IRepairProcessor
    {
        public PutawayProcessor(IWmsWorkContext unity) : base(unity)
        {
            // The detail processor that makes the tasks (nothing else sets it), as ConfirmProcessor makes its own.
            detailProcessor = new SCM.WMS7.Service.Common.Processor.PutawayProcessor(unity);
        }


        #region 上架任务生成
        private SCM.WMS7.Service.Common.Processor.PutawayProcessor detailProcessor;
        /// <summary>
        /// Maps each processed putaway detail to its task details. It stays null until a run is set
        /// up and is nulled again by ClearProcessData.
        /// </summary>
        private Dictionary<putaway_detail, List<putaway_task_detail>> processData;
        #endregion


        #region 系统配置

        private List<putaway_detail> putawayDetails;

        #endregion


        private CacheReceiptRelatedData relatedData;

        public override int Step => ReceiptStep.Putaway;

        public override string Description => C.R("Processor_Customized_Jalvovik_000009"); // "上架服务";

        /// <summary>
        /// Uses the explicit detail list whenever one is set. Otherwise it uses the keys of
        /// processData, or, with no processData, every putaway detail in the cached receipt data.
        /// </summary>
        protected List<putaway_detail> ProcessDetails => processData != null ? putawayDetails ?? processData.Keys.ToList() : putawayDetails ?? relatedData.GetPutawayDetails();

        public void SetRelatedData(CacheReceiptRelatedData relatedData)
        {
            this.relatedData = relatedData;
            base.SetRelatedData(relatedData);
        }
        /// <summary>
        /// Sets the details for a forward run and an empty map that Processor fills. Call it before
        /// the run, because Processor adds to this map.
        /// </summary>
        public void SetProcessData(List<putaway_detail> processData)
        {
            putawayDetails = processData;
            this.processData = new Dictionary<putaway_detail, List<putaway_task_detail>>();
        }
        #region 上架取消任务处理

        /// <summary>
        /// Prepares a cancel run. Through GenerateCancelProcessData it also replaces putawayDetails
        /// with the details that own the given tasks.
        /// </summary>
        public void SetCancelProcessData(List<putaway_task_detail> processCancelData)
        {
            processData = GenerateCancelProcessData(processCancelData);
        }

        private List<putaway_detail> GetPutawayDetails(ICollection<decimal> lineIds)
        {
            // Blocks on the async query and limits rows to the current receipt and the given line
            // ids.
            return repo.GetByQueryAsync<putaway_detail>(n => n.RECEIPT_ID == relatedData.OrderId && lineIds.Contains(n.LINE_ID)).Result;
        }
        /// <summary>
        /// 取消获取上架数据
        /// </summary>
        /// <param name="processCancelHistoryData"></param>
        /// <returns></returns>
        private Dictionary<putaway_detail, List<putaway_task_detail>> GenerateCancelProcessData(List<putaway_task_detail> processCancelHistoryData)
        {
            Dictionary<putaway_detail, List<putaway_task_detail>> putawayData = new Dictionary<putaway_detail, List<putaway_task_detail>>();
            if (processCancelHistoryData != null && processCancelHistoryData.Count > 0)
            {
                var processCancelData =
                    processCancelHistoryData
                        .OrderBy(o => o.PT_LINE_ID)
                        .GroupBy(n => n.PT_LINE_ID);

                List<decimal> lineIds = processCancelData.Select(n => n.Key).ToList();
                putawayDetails = GetPutawayDetails(lineIds);
                foreach (var processLineGroup in processCancelData)
                {
                    putaway_detail processDetail = putawayDetails.FirstOrDefault(n => n.LINE_ID == processLineGroup.Key);
                    // Tasks whose line has no matching detail in this receipt are dropped and will
                    // not be cancelled.
                    if (processDetail != null)
                    {
                        putawayData.Add(processDetail, processLineGroup.ToList());
                    }
                }
            }
            // Null or empty input yields an empty map and leaves putawayDetails unchanged.
            return putawayData;
        }
        #endregion

        public List<putaway_task_detail> Data
        {
            get { return processData?.SelectMany(n => n.Value).ToList() ?? data; }
        }

        /// <summary>The tasks of the last run, which Data still gives after Exceute clears the process data (as ReceivingProcessor keeps its own).</summary>
        private List<putaway_task_detail> data;

        protected override void Reset()
        {
            base.Reset();
        }

        protected override void ClearProcessData()
        {
            // Copies the tasks out before nulling processData, so Data keeps returning them after
            // the run.
            data = Data;
            processData = null;
        }

        protected override void Processor()
        {
            detailProcessor.NotSyncUpdateOrder();
            // The detail processor works inside this run's unit of work; the order status itself
            // is set here, in UpdateOrderStatus.
            detailProcessor.SetNewUnitofWork(unitofWorkWrap);
            detailProcessor.SetProcessData(relatedData, false);
            detailProcessor.SetAutoPutawayCreateTask();
            detailProcessor.NewAutoGeneratePutawayTask(ProcessDetails);
            ProcessDetails.ForEach(f =>
            {
                // Collects the tasks just generated for this detail by matching receipt and
                // putaway line. A detail with no tasks still gets an entry with an empty list.
                var details = detailProcessor.PutawayTaskDetailList.Where(w => w.RECEIPT_ID == f.RECEIPT_ID && w.PT_LINE_ID == f.LINE_ID).ToList();
                processData.Add(f, details);
            });
        }

        protected override void CancelProcessor()
        {
            // Cancels set IsForward to true, which sends UpdateOrderStatus down the branch that
            // recomputes status from every line of the order.
            IsForward = true;
            detailProcessor.NotSyncUpdateOrder();
            detailProcessor.SetNewUnitofWork(unitofWorkWrap);
            detailProcessor.SetProcessData(relatedData, false);
            // Checks all details before any is cancelled, so one failing detail aborts the whole
            // cancel.
            CheckDetailStatus();
            ProcessDetails.ForEach(f =>
            {
                // Hands the detail processor the tasks recorded for this detail, then cancels the
                // detail.
                detailProcessor.SetCancelPutawayTaskData(processData[f]);
                detailProcessor.NewCancelPutaway(f);
            });
        }

        private void CheckDetailStatus()
        {
            var item = ProcessDetails.Select(x => x.PT_STATUS_SC).Distinct().ToList();
            // Any detail whose status is 150 stops the cancel with a business error.
            if (item.Contains(150))
            {
                throw new BusinessException(C.R("PutawayService_Check1"));
            }
        }

        protected override void UpdateOrderInfo()
        {
        }

        protected override void UpdateOrderStatus()
        {

            if (!IsForward)
            {
                // Can only raise the order to Processing; otherwise the order keeps its current
                // status.
                Order.PT_STATUS_SC = putawayDetails.Any(a => a.PT_STATUS_SC == PutawayStatus.Processing) ? PutawayStatus.Processing : Order.PT_STATUS_SC;
            }
            else
            {
                var lineIds = putawayDetails.Select(s => s.LINE_ID).ToList();
                var distinctStatus = new List<int>();
                distinctStatus.AddRange(putawayDetails.Select(s => s.PT_STATUS_SC).Distinct().ToList());
                // Adds the statuses of the order's other lines, read from the repository, so the
                // result reflects every line and not just those processed.
                distinctStatus.AddRange(Repo.GetQueryableByQuery<putaway_detail>(q => q.RECEIPT_ID == relatedData.OrderId && !lineIds.Contains(q.LINE_ID))
                                            .Select(s => s.PT_STATUS_SC).Distinct().ToList());


                // Closed lines are ignored; e.g. {Complete, Closed} becomes {Complete}.
                distinctStatus = distinctStatus.Distinct().Where(w => w != CommonStatus.Closed).ToList();
                // Complete needs both the full quantity and only Complete lines left. E.g. 100 put
                // away of 100 expected gives Complete, while 90 of 100 gives Processing. If every
                // line is Closed, the list is empty and the order becomes Processing.
                if (Order.TOTAL_PUTAWAY_QTY >= Order.TOTAL_EXPECTED_QTY && distinctStatus.Count == 1 && distinctStatus.First() == PutawayStatus.Complete)
                {
                    Order.PT_STATUS_SC = PutawayStatus.Complete;
                }
                else if (distinctStatus.Count == 1 && distinctStatus.First() == PutawayStatus.New)
                {
                    Order.PT_STATUS_SC = PutawayStatus.New;
                }
                else
                {
                    Order.PT_STATUS_SC = PutawayStatus.Processing;
                }
            }
            // Runs in both branches, after the order status is set.
            detailProcessor.UpdateReceiptProcess();
        }

        public IInboundFlowProcessor DisabledAutoCommit()
        {
            // Turns off auto-commit on both processors, so the caller commits the shared unit of
            // work, and returns this for chaining.
            SetIsAutoCommit(false);
            detailProcessor.SetIsAutoCommit(false);
            return this;
        }

        protected override void UpdateOrderUdf()
        {
        }

        protected override InboundDetailAbstractProcessor ResolveDetailProcess()
        {
            return null;
        }

        #region 修复数据
        //修复
        public void Repair(string id)
        {
            // Reloads the related data and reads it back as receipt data before Init, so the
            // repair uses current stored rows.
            RefreshNewRelatedData();
            relatedData = this.aipq as CacheReceiptRelatedData;
            Init(id);
            CheckExist();
            // Putaway rows are repaired before the order, because the order quantity and process
            // status are computed from the repaired task statuses.
            RepairPutaway();
            RepireOrder();
        }

        private void RepairPutaway()
        {
            RepairPutawayTaskDetail();
            RepairPutawayDetail();
        }

        private void RepairPutawayTaskDetail()
        {
            foreach (var item in relatedData.GetPutawayTaskDetails())
            {
                // A task that has quantity put away but is still New becomes Processing.
                if (item.PUTAWAY_QTY > 0 && item.PT_STATUS_SC == PutawayStatus.New)
                {
                    item.PT_STATUS_SC = PutawayStatus.Processing;
                }
            }
        }

        private void RepairPutawayDetail()
        {
            var rdhsDic = relatedData.GetRDHs().ToDictionary(n => n.GUID, n => n);

            // Indexes tasks by putaway line so each detail can find its own.
            var ptaskDic = relatedData.GetPutawayTaskDetails().GroupBy(n => n.PT_LINE_ID).ToDictionary(n => n.Key, n => n.ToList());
            foreach (var item in relatedData.GetPutawayDetails())
            {
                List<putaway_task_detail> tasks;
                if (ptaskDic.ContainsKey(item.LINE_ID))
                {
                    tasks = ptaskDic[item.LINE_ID];
                }
                else
                {
                    tasks = new List<putaway_task_detail>();
                }

                // The quantity is recomputed even on a closed order; null task quantities count as
                // zero in the sum.
                item.PUTAWAY_QTY = tasks.Sum(n => n.PUTAWAY_QTY);

                // On a closed order, detail statuses are left as they are.
                if (Order.PT_STATUS_SC == PutawayStatus.Closed)
                {
                    continue;
                }

                if (tasks.Count == 0)
                {
                    item.PT_STATUS_SC = PutawayStatus.New;
                }
                else
                {

                    // E.g. received 10 with tasks of 6 and 4, none Processing, gives Complete.
                    // With only the 6, the detail stays Processing, as does any detail that has a
                    // Processing task.
                    item.PT_STATUS_SC = tasks.Any(n => n.PT_STATUS_SC == PutawayStatus.Processing) ? PutawayStatus.Processing : (item.RECEIVED_QTY > tasks.Sum(n => n.PUTAWAY_QTY) ? PutawayStatus.Processing : PutawayStatus.Complete);
                }
            }
        }

        private void RepireOrder()
        {
            RepireOrderQty();
            RepireProcess();
            RepireOrderStatus();
        }

        private void RepireOrderQty()
        {
            var putawayTasks = relatedData.GetPutawayTaskDetails();
            // Only Complete tasks count, and a null quantity counts as zero.
            Order.TOTAL_PUTAWAY_QTY = putawayTasks.Where(n => n.PT_STATUS_SC == PutawayStatus.Complete).Sum(n => n.PUTAWAY_QTY ?? default(decimal));
        }

        private void RepireProcess()
        {
            var putawayTasks = relatedData.GetPutawayTaskDetails();
            var process = relatedData.GetProcess(Step);
            // Starts from New with both dates cleared, but keeps the old dates so they can be
            // restored rather than overwritten.
            process.PROCESS_STATUS = ProcessStatus.New;
            var ebDate = process.EXECUTE_B_DATE;
            var edDate = process.EXECUTE_E_DATE;
            process.EXECUTE_B_DATE = null;
            process.EXECUTE_E_DATE = null;
            if (putawayTasks.Any(n => n.PUTAWAY_QTY > default(decimal)))
            {
                // Sums Complete and Closed task quantities per receipt line; lines whose tasks
                // have only other statuses map to zero.
                var putawayQty = putawayTasks.GroupBy(n => n.RECEIPT_LINE_ID).ToDictionary(n => n.Key, n => n.Where(m => m.PT_STATUS_SC == PutawayStatus.Complete || m.PT_STATUS_SC == PutawayStatus.Closed).Sum(m => m.PUTAWAY_QTY ?? default(decimal)));

                process.EXECUTE_B_DATE = ebDate ?? DateTime.Now;
                // E.g. a line expecting 10 with 8 put away, or a line with no tasks at all, keeps
                // the step Processing.
                if (AllDetails.Any(n => !putawayQty.ContainsKey(n.LINE_ID) || (n.EXPECTED_QTY > putawayQty[n.LINE_ID])))
                {
                    process.PROCESS_STATUS = ProcessStatus.Processing;
                }
                else
                {
                    process.PROCESS_STATUS = ProcessStatus.Complete;
                    // An existing end date is kept; otherwise the current time is used.
                    process.EXECUTE_E_DATE = edDate ?? DateTime.Now;
                }
            }
            // The operation flow is regenerated whether or not the status changed.
            OrderProcess.RECEIPT_OPERATION_FLOW = GenerateOperationFlowStatus();
        }

        private void RepireOrderStatus()
        {
            // Closed orders keep their status.
            if (Order.PT_STATUS_SC == PutawayStatus.Closed)
            {
                return;
            }
            var process = relatedData.GetProcess(Step);
            if (process.PROCESS_STATUS == ProcessStatus.New)
            {
                Order.PT_STATUS_SC = PutawayStatus.New;
            }
            else if (process.PROCESS_STATUS == ProcessStatus.Processing)
            {
                Order.PT_STATUS_SC = PutawayStatus.Processing;
            }
            else
            {
                // Any other process status maps to Complete.
                Order.PT_STATUS_SC = PutawayStatus.Complete;
            }
        }
        #endregion
    }

}
