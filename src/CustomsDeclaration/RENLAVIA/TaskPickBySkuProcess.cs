/*
 * Runs a custom pick-by-SKU step on a wave pick task. Init sets the task, SKU, task detail GUIDs,
 * picked quantity, extra pick rows for over-picking, UDF values and whether to cancel the
 * remaining allocation. GetProcessData loads the task lines into taskDetails. It then spreads the
 * picked quantity greedily over the SKU's pick rows and adds the extra rows. It must run before
 * Exceute, which reads taskDetails. Exceute reports the picked quantities to the wave pick task
 * service, inserting a copied task line for each extra pick, and prefixes the task lines' UDFs.
 * When the cancel flag is set, it cancels the allocation the pick rows still hold and then the
 * task lines still open.
 */
using Quantum.Applications;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Exchange;
using SCM.WMS7.DTO.Input;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.ShippingView;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.ShippingModel;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Common.UDF;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Services.Shipping;
using SCM.WMS7.Service.Services.Store;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.RENLAVIA
{
    /// <summary>
    /// 拣货类型（按货品）-自定义
    /// </summary>
    public partial class TaskPickBySkuProcess : IGenerateShippingPickDetailProcess, IPickAdditionProcess, IDataProcessor<shipping_pick_detail>
    {
        private CrudRepositoryBase repo;
        private IWmsWorkContext unity;
        private CacheShippingOrderRelatedData shippingRelatedData;
        private IWavePickTaskService wavePickTaskService;
        private UnitOfWork<scmwmsContext> unitofWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        private string skuId;
        private string taskId;
        /// <summary>
        /// GUIDs of the wave pick task detail rows this pick covers. SetTaskDetails also requires
        /// the SKU to match.
        /// </summary>
        private List<string> guids;
        private List<string> pickIds;
        private decimal pickedQty;
        /// <summary>
        /// Filled only by SetTaskDetails inside GetProcessData. Every Exceute path reads it.
        /// </summary>
        private List<wave_pick_task_detail> taskDetails;
        /// <summary>
        /// Pick rows for the quantity above the allocated total. Must be non-null, since both
        /// GetProcessData and GenerateTaskDetail call Any on it.
        /// </summary>
        private List<shipping_pick_detail> newPicks;
        private UDFSettingDTO udfSetting;
        private bool isCancelAllocate;

        public List<string> ShippingOrderIds { get; private set; }
        public Dictionary<shipping_pick_detail, decimal> Data { get; set; }

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public TaskPickBySkuProcess(CrudRepositoryBase repo, IWmsWorkContext unity, CacheShippingOrderRelatedData shippingRelatedData, UnitOfWork<scmwmsContext> unitofWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.repo = repo;
            this.unity = unity;
            this.shippingRelatedData = shippingRelatedData;
            this.unitofWork = unitofWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
            // Resolved once here. Init(taskId) is called on it before each Picked or Cancel call.
            wavePickTaskService = unity.Resolve<IWavePickTaskService>();
        }

        public void Init(string taskId, string skuId, List<string> guids, decimal pickedQty, List<shipping_pick_detail> newPicks, UDFSettingDTO udfSetting, bool isCancelAllocate)
        {
            this.taskId = taskId;
            this.skuId = skuId;
            this.guids = guids;
            this.pickedQty = pickedQty;
            this.udfSetting = udfSetting;
            this.newPicks = newPicks;
            this.isCancelAllocate = isCancelAllocate;
        }

        /// <summary>
        /// 处理拣货数据
        /// </summary>
        /// <returns></returns>
        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            SetTaskDetails();
            //获取波次拣货明细
            var dict = new Dictionary<shipping_pick_detail, decimal>();
            // PICK_IDs of the task lines decide which pick rows of this SKU take part.
            var pickIds = taskDetails.Select(a => a.PICK_ID).ToList();
            var pickDetails = repo.GetByQuery<shipping_pick_detail>(
                a => pickIds.Contains(a.PICK_ID)
                    && a.SKU_ID == skuId)
                .ToList();

            // Greedy split in query order. With pickedQty 10 and rows allocated 4, 4 and 4, the
            // rows get 4, 4 and 2 and the loop stops. With pickedQty 0, the first row gets an
            // entry of 0 and the loop stops. A quantity left after the last row is not added here;
            // newPicks cover the excess.
            var restPickedQYT = pickedQty;
            foreach (var pick in pickDetails)
            {
                // A null ALLOCATED_QTY compares false, so that row takes the whole remainder
                // through the else branch.
                if (restPickedQYT >= pick.ALLOCATED_QTY)
                {
                    restPickedQYT -= pick.ALLOCATED_QTY.Value;
                    dict.Add(pick, pick.ALLOCATED_QTY.Value);
                }
                else
                {
                    dict.Add(pick, restPickedQYT);
                    // Brings the remainder to zero, so the check below ends the loop.
                    restPickedQYT -= restPickedQYT;
                }
                if (restPickedQYT == 0)
                {
                    break;
                }
            }
            //拣货总数比配货总数多 则两这的差值按照配货ID的单号在配货数据中新增一个品项
            if (newPicks.Any())
            {
                // Each extra pick counts with its own allocated quantity. Dictionary.Add throws if
                // that row is already a key.
                newPicks.ForEach(a => dict.Add(a, a.ALLOCATED_QTY.Value));
            }
            return dict;
        }

        private void SetTaskDetails()
        {
            taskDetails = repo.GetQueryableByQuery<wave_pick_task_detail>(a =>
                guids.Contains(a.GUID) && a.SKU_ID == skuId
                , false)
                .ToList();
        }

        /// <summary>
        /// Empty body, so split pick IDs have no effect here.
        /// </summary>
        public void SetSplitPickedIds(Dictionary<string, string> splitPickIds)
        {
        }

        /// <summary>
        /// 执行
        /// </summary>
        /// <param name="data"></param>
        public void Exceute(List<shipping_pick_detail> data)
        {
            // Runs first, so the over-pick task lines exist with status New before
            // TaskCancleAllocate looks for open lines.
            TaskPicked(data);

            UpdateTaskDetailUdf();
            if (isCancelAllocate)
            {
                // The allocation is cancelled before the open task lines.
                CancleAllocate(data);
                TaskCancleAllocate(data);
            }
        }

        /// <summary>
        /// 状态更新
        /// </summary>
        /// <param name="data"></param>
        private void TaskPicked(List<shipping_pick_detail> data)
        {
            //按照数量比较当前分波拣货数量与配货数量;按照配货数量更新生成拣货明细
            var updateDict = PickByPickQty();
            wavePickTaskService.Init(taskId);
            // Each task line is reported with the quantity PickByPickQty gave it, including the
            // copied over-pick lines.
            wavePickTaskService.Picked(updateDict);
        }

        /// <summary>
        /// 比较配货数量与拣货数量
        /// </summary>
        private Dictionary<wave_pick_task_detail, decimal> PickByPickQty()
        {
            Dictionary<wave_pick_task_detail, decimal> renList = new Dictionary<wave_pick_task_detail, decimal>();
            // Same greedy split as GetProcessData, but capped by each task line's PICKED_QTY. With
            // pickedQty 5 and lines of 3 and 3, the lines get 3 and 2.
            var restPickedQYT = pickedQty;
            foreach (var detail in taskDetails)
            {
                if (restPickedQYT >= detail.PICKED_QTY)
                {
                    restPickedQYT -= detail.PICKED_QTY.Value;
                    renList.Add(detail, detail.PICKED_QTY.Value);
                }
                else
                {
                    renList.Add(detail, restPickedQYT);
                    restPickedQYT -= restPickedQYT;
                }
                if (restPickedQYT == decimal.Zero)
                {
                    break;
                }
            }
            //拣货总数比配货总数多 则两这的差值按照配货ID的单号在配货数据中新增一个品项
            var newTaskDetail = GenerateTaskDetail();
            if (newTaskDetail.Any())
            {
                newTaskDetail.ForEach(a =>
                {
                    renList.Add(a, a.PICKED_QTY.Value);
                });
            }
            return renList;
        }

        private List<wave_pick_task_detail> GenerateTaskDetail()
        {
            List<wave_pick_task_detail> taskDetails1 = new List<wave_pick_task_detail>();
            if (newPicks.Any())
            {
                foreach (var newPick in newPicks)
                {
                    // Each copy starts from the first task line, so this throws when there are
                    // extra picks but no task lines.
                    var taskDetail = Quantum.FrameWorkCore.EFEx.AutoMapperTool.Map<wave_pick_task_detail, wave_pick_task_detail>(taskDetails.First());
                    taskDetail.GUID = CommonMethod.GenerateGUID();
                    taskDetail.PICKED_QTY = newPick.PICKED_QTY;
                    // Status New lets TaskCancleAllocate treat the copies as open lines.
                    taskDetail.PICK_STATUS = (decimal)OrderStatus.New;
                    taskDetail.WAVE_PICK_TASK_DETAIL_UDF4 = "超分";
                    CommonMethod.ClearInDtoUserInfo(taskDetail);
                    taskDetails1.Add(taskDetail);
                    // Each copy is also inserted through the repository, besides being returned
                    // for the Picked call.
                    repo.Insert(taskDetail);
                }
            }
            return taskDetails1;
        }

        private void UpdateTaskDetailUdf()
        {
            //更新拣货udf
            foreach (var detailUdf in taskDetails)
            {
                // The configured value is put in front of the existing text: "A" + "B" gives "AB".
                // A null setting adds nothing, since C# string concatenation treats null as empty.
                // Each run adds the prefix again.
                detailUdf.WAVE_PICK_TASK_DETAIL_UDF1 = udfSetting.UDF1 + detailUdf.WAVE_PICK_TASK_DETAIL_UDF1;
                detailUdf.WAVE_PICK_TASK_DETAIL_UDF2 = udfSetting.UDF2 + detailUdf.WAVE_PICK_TASK_DETAIL_UDF2;
                detailUdf.WAVE_PICK_TASK_DETAIL_UDF3 = udfSetting.UDF3 + detailUdf.WAVE_PICK_TASK_DETAIL_UDF3;
            }
        }

        /// <summary>
        /// The pick rows of this pick: those just picked and the other rows of the task lines' PICK_IDs
        /// for the SKU (tracked, so they carry the quantities the pick left).
        /// </summary>
        private List<shipping_pick_detail> GetOrderPicks(List<shipping_pick_detail> data)
        {
            var taskPickIds = taskDetails.Select(a => a.PICK_ID).ToList();
            // Union drops rows that are already among the picked rows, so a row is not counted
            // twice.
            return data.Union(repo.GetByQuery<shipping_pick_detail>(a => taskPickIds.Contains(a.PICK_ID) && a.SKU_ID == skuId)).ToList();
        }

        /// <summary>
        /// Cancels the allocation the pick rows still hold after the pick (GenerateCancelPickData), line by
        /// line; rows may be part picked, so this is the cancel without the New-status check (ReviewCancelAllocate).
        /// </summary>
        private void CancleAllocate(List<shipping_pick_detail> data)
        {
            var allocationProc = unity.Resolve<Common.Processor.AllocationProcessor>();
            allocationProc.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true });
            // The order was picked in this same unit of work, so its flow status is not checked again.
            allocationProc.IgnoreStatus();
            // Only rows with allocation left are cancelled. They are grouped by order and line, so
            // each order detail is loaded once and cancelled with all its rows together.
            foreach (var linePicks in GenerateCancelPickData(GetOrderPicks(data)).Keys.GroupBy(a => new { a.SHIPPING_ORDER_ID, a.ORDER_LINE_ID }))
            {
                // Uses the order line of the grouped pick rows. The cancel acts on this detail.
                var detail = repo.Get<shipping_order_detail>(a => a.SHIPPING_ORDER_ID == linePicks.Key.SHIPPING_ORDER_ID && a.LINE_ID == linePicks.Key.ORDER_LINE_ID);
                allocationProc.SetProcessData(detail, true, true, null, false);
                allocationProc.ReviewCancelAllocate(linePicks.ToList());
            }
        }

        /// <summary>
        /// Cancels the lines of this task still open (New) for the pick rows of this pick, in full,
        /// through the wave pick task service (as GenerateCancelAllocateByWaveProcess does); lines the
        /// pick split off and not yet saved are taken from the unit of work.
        /// </summary>
        private void TaskCancleAllocate(List<shipping_pick_detail> data)
        {
            var ids = GetOrderPicks(data).Select(a => a.PICK_ID).Distinct().ToList();
            // Task lines that are added but not yet saved are taken from the change tracker, so
            // the over-pick copies are included.
            var added = unitofWork.DataContext.ChangeTracker.Entries<wave_pick_task_detail>()
                .Where(e => e.State == Microsoft.EntityFrameworkCore.EntityState.Added).Select(e => e.Entity);
            var openDetails = repo.GetByQuery<wave_pick_task_detail>(a => a.TASK_ID == taskId && ids.Contains(a.PICK_ID)).Union(added)
                .Where(a => a.TASK_ID == taskId && ids.Contains(a.PICK_ID) && a.PICK_STATUS == (decimal)OrderStatus.New).ToList();
            if (openDetails.Any())
            {
                wavePickTaskService.Init(taskId);
                // Each open line is cancelled for its full PICKED_QTY, with null counted as 0.
                wavePickTaskService.Cancel(openDetails.ToDictionary(a => a, a => a.PICKED_QTY ?? 0));
            }
        }

        private Dictionary<shipping_pick_detail, decimal> GenerateCancelPickData(List<shipping_pick_detail> orderPicks)
        {
            Dictionary<shipping_pick_detail, decimal> data = new Dictionary<shipping_pick_detail, decimal>();
            foreach (var pick in orderPicks)
            {
                // Rows with zero, negative or null allocation are skipped. A null compares false.
                if (pick.ALLOCATED_QTY > decimal.Zero)
                {
                    data.Add(pick, pick.ALLOCATED_QTY.GetValueOrDefault());
                }
            }
            return data;
        }
    }
}
