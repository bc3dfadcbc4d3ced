/*
 * Confirms, or through CancelProcessor reverses, put-away of one receipt's task lines. It groups
 * the supplied putaway_task_detail rows by receipt line and hands each group to one shared detail
 * processor. SetProcessData must be called first: it registers the receipt with the context's
 * related data, builds the line-to-tasks map and the put-away tuple, and may also keep a per-task
 * quantity map. Processor and CancelProcessor then walk ProcessDetails, set up and run the detail
 * processor for each mapped line, and add its put-away quantity to totalPutawayQty. SaveMessage
 * queues one event log entry per task.
 */
using Autofac;
using System;
using SCM.WMS7.DTO.Edit;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using SCM.WMS7.Dal;
using Quantum.Framework.Address.Dto;
using SCM.WMS7.Service.Tools;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.Dal.Cloud;
using SCM.Trans.DTO.Cloud;
using Quantum.FrameWorkCore;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using SCM.Tool.Common.Service;
using SCM.WMS7.Contract.IService;
using SCM.WMS7.Service.Common.Processor.DetailProcessor.Putaway;
using System.Linq.Expressions;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor.Putaway
{
    public partial class ConfirmProcessor : InboundFlowAbstratorProcessor
    {
        /// <summary>
        /// One instance serves every receipt line, and each line run sets its related data, line,
        /// settings, options and tasks again.
        /// </summary>
        private DetailProcessor.Putaway.ConfirmProcessor detailProcessor;
        /// <summary>
        /// Filled only by the dictionary overload of SetProcessData; when set, every task of a
        /// processed line must be a key here, or the lookup in Processor throws.
        /// </summary>
        private Dictionary<putaway_task_detail, decimal> taskProcessData;
        /// <summary>
        /// Maps each receipt line to its task rows; when non-null, its keys replace the base list
        /// in ProcessDetails.
        /// </summary>
        private Dictionary<receipt_detail, List<putaway_task_detail>> processData;
        /// <summary>
        /// Holds the put-away details for the tasks' PT_LINE_ID values, the tasks themselves and
        /// the distinct PT_LINE_ID list, in that order.
        /// </summary>
        private Tuple<List<putaway_detail>, List<putaway_task_detail>, List<decimal>> processPutawayData;

        /// <summary>The receipt data of the flow (the context's CacheReceiptRelatedData).</summary>
        private CacheReceiptRelatedData ReceiptInitPutawayPaper => this.aipq as CacheReceiptRelatedData;

        /// <summary>
        /// The null check lets both the constructor and ResolveDetailProcess call this while only
        /// one instance is ever created.
        /// </summary>
        private void InitDetailProcessor()
        {
            if (detailProcessor == null)
                detailProcessor = new DetailProcessor.Putaway.ConfirmProcessor(unity);
        }

        public ConfirmProcessor(IWmsWorkContext unity) : base(unity)
        {
            InitDetailProcessor();
            // Detail tracking is enabled on the Options that are later passed to the detail
            // processor for every line.
            Options.TrackDetail = true;
        }

        public void SetActualLoc(string actualLoc)
        {
            detailProcessor.SetActualLoc(actualLoc);
        }

        protected override InboundDetailAbstractProcessor ResolveDetailProcess()
        {
            InitDetailProcessor();
            return detailProcessor;
        }

        public void NotIgnorePutawayDetail()
        {
            detailProcessor.IgnorePutawayDetail(false);
        }

        /// <summary>
        /// Step and Description come from the detail processor, so the flow reports the detail
        /// step.
        /// </summary>
        public override int Step => detailProcessor.Step;

        public override string Description => detailProcessor.Description;

        protected override List<receipt_detail> ProcessDetails
        {
            get
            {
                if (processData != null)
                {
                    return processData.Keys.ToList();
                }
                return base.ProcessDetails;
            }
        }

        /// <summary>
        /// Flattens the tasks of all kept lines; this throws if SetProcessData was never called,
        /// since processData is then null.
        /// </summary>
        public List<putaway_task_detail> Data => processData.Values.SelectMany(n => n).ToList();

        decimal totalPutawayQty;
        protected override void Reset()
        {
            // Starts the quantity sum of the next run from zero.
            totalPutawayQty = 0;
        }

        /// <param name="processData">上架单ID</param>
        public void SetProcessData(List<putaway_task_detail> processData)
        {
            // Both calls register the receipt id of the first task, so all tasks must belong to
            // one receipt; an empty list throws in First().
            this.processData = GenerateProcessData(processData);
            processPutawayData = this.GenerateProcessPutawayData(processData);
        }


        /// <param name="processData">上架单ID,上架数量</param>
        public void SetProcessData(Dictionary<putaway_task_detail, decimal> processData)
        {
            // The tasks are grouped as in the list overload, and the whole quantity map is kept
            // and split per line later in Processor.
            var keys = processData.Keys.ToList();
            SetProcessData(keys);
            taskProcessData = processData;
        }

        private Tuple<List<putaway_detail>, List<putaway_task_detail>, List<decimal>> GenerateProcessPutawayData(List<putaway_task_detail> processData)
        {
            // Tasks with PT_LINE_ID 7, 7 and 9 give [7, 9], which selects the matching put-away
            // details.
            var lineIds = processData.Select(n => n.PT_LINE_ID).Distinct().ToList();
            ReceiptInitPutawayPaper.Register(processData.First().RECEIPT_ID);
            return new Tuple<List<putaway_detail>, List<putaway_task_detail>, List<decimal>>(
                ReceiptInitPutawayPaper.GetPutawayDetails(lineIds),
                processData,
                lineIds
            );

        }

        private Dictionary<receipt_detail, List<putaway_task_detail>> GenerateProcessData(List<putaway_task_detail> processData)
        {
            Dictionary<receipt_detail, List<putaway_task_detail>> rt = null;
            ReceiptInitPutawayPaper.Register(processData.First().RECEIPT_ID);//初始化收货单参数

            // A null RECEIPT_LINE_ID becomes 0, so such tasks are kept only if a receipt detail
            // with LINE_ID 0 exists.
            var group = processData.GroupBy(n => n.RECEIPT_LINE_ID.GetValueOrDefault());
            rt = new Dictionary<receipt_detail, List<putaway_task_detail>>();
            List<receipt_detail> details = null;
            IsProcessAllData = false;
            decimal[] lineIds = group.Select(n => n.Key).ToArray();
            // Loads only the receipt details whose LINE_ID matches one of the group keys.
            details = ReceiptInitPutawayPaper.GetDetails().Where(x => lineIds.Contains(x.LINE_ID)).ToList();
            foreach (var row in group)
            {
                var detail = details.FirstOrDefault(n => n.LINE_ID == row.Key);
                // Groups with no matching receipt detail are dropped, so their tasks are never
                // run, logged or returned by Data.
                if (detail != null)
                {
                    rt.Add(detail, row.ToList());
                }
            }
            return rt;
        }
        protected override void Processor()
        {
            // This is set on the shared Options before they reach the detail processor, so the
            // line runs do not update the order one by one.
            Options.SyncUpdateOrder = false;
            foreach (var detail in ProcessDetails)
            {
                if (processData != null && processData.ContainsKey(detail))
                {
                    detailProcessor.SetRelatedData(ReceiptInitPutawayPaper);
                    detailProcessor.Init(detail);
                    detailProcessor.SetSysSetting(SysSetting);
                    detailProcessor.SetOptions(Options);
                    var tasks = processData[detail];
                    detailProcessor.SetProcessData(tasks);
                    if (taskProcessData != null)
                    {
                        // Cuts the map down to this line's tasks: tasks A and B with map {A:5,
                        // B:3, C:4} give {A:5, B:3}.
                        var setting = tasks.ToDictionary(n => n, n => taskProcessData[n]);
                        detailProcessor.SetProcessData(setting);
                    }

                    detailProcessor.Exceute();
                    // Sums PUTAWAY_QTY over the detail processor's Data after the run, with a null
                    // sum counted as 0; lines yielding 5 and 3 make 8.
                    totalPutawayQty += detailProcessor.Data.Sum(n => n.PUTAWAY_QTY).GetValueOrDefault();
                }
            }
        }

        /// <summary>
        /// 日志记录
        /// </summary>
        protected override void SaveMessage()
        {
            if (processData != null)
            {
                // User, session id and warehouse are read before the tasks start, and the lambdas
                // capture them.
                var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                var ssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserCookieSsid();
                var wh = CommonMethod.GetWh(unity);
                // The receipt id of the first line is used as the bill id for every entry.
                string receiptId = processData.First().Key.RECEIPT_ID;
                List<PutawayTaskDetailEditDTO> messages = new List<PutawayTaskDetailEditDTO>();//消息集合
                WmsAutoMapper.Mapper.Map(processData.SelectMany(n => n.Value).ToList(), messages);
                foreach (var item in messages)
                {
                    // Each message runs in its own scoped task, serialized to JSON; the task's
                    // context parameter is not used.
                    ScopedTask.Run((IWmsWorkContext taskUnity) =>
                    {
                        MessageTool.SaveEventLog("WMS", "上架确认", item.JsonSerializer(), user, ssid, billId: receiptId, wh: wh);
                    });
                }
            }
        }


        protected override void CancelProcessor()
        {
            IsForward = true; //退上架标志 退上架 为 true
            // The flag reaches the detail processor once, before any line runs.
            detailProcessor.SetIsForward(IsForward);
            Options.SyncUpdateOrder = false;
            foreach (var detail in ProcessDetails)
            {
                if (processData != null && processData.ContainsKey(detail))
                {
                    detailProcessor.SetRelatedData(ReceiptInitPutawayPaper);
                    detailProcessor.Init(detail);
                    detailProcessor.SetSysSetting(SysSetting);
                    detailProcessor.SetOptions(Options);
                    // Unlike Processor, the per-task quantity map is not passed on when
                    // cancelling.
                    detailProcessor.SetProcessData(processData[detail]);

                    detailProcessor.Exceute();
                    totalPutawayQty += detailProcessor.Data.Sum(n => n.PUTAWAY_QTY).GetValueOrDefault();
                }
            }
        }

        protected override void UpdateOrderStatus()
        {
            // The order status update is left to the detail processor, called with a null
            // argument.
            detailProcessor.UpdateOrderProcess(null);
        }

        public IInboundFlowProcessor DisabledAutoCommit()
        {
            // Returns this so callers can turn off auto commit and keep chaining.
            SetIsAutoCommit(false);
            return this;
        }

        /// <summary>
        /// Empty override, so this step does nothing in this flow.
        /// </summary>
        protected override void UpdateOrderUdf()
        {

        }

        /// <summary>The detail processor adds the put-away quantity to the receipt itself.</summary>
        protected override void UpdateOrderInfo()
        {
        }

        /// <summary>
        /// The receipt's putaway total takes the run's quantity once at its end (the lines ran with SyncUpdateOrder
        /// false), as the receiving twin hands its total to its detail processor: added on confirm, taken off on cancel.
        /// </summary>
        protected override void UpdateOrderInfo(decimal totalQty)
        {
            detailProcessor.UpdateReceiptInfo(totalQty);
        }
    }
}
