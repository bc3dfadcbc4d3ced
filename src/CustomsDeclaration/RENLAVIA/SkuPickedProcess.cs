/*
 * Records a pick of a given quantity of one SKU against chosen pick rows of one shipping order
 * and, when asked, releases what that pick leaves allocated. Init must run first: it stores the
 * order, SKU, pick IDs, quantity, UDF values, extra new pick rows and the cancel flag, and every
 * later method reads these fields. GetProcessData spreads the quantity over the stored pick rows.
 * Exceute picks the matching wave pick task lines and prefixes the UDF fields of the pick rows.
 * With the cancel flag set, it then cancels the remaining allocation line by line and the
 * still-open wave task lines, joining in unsaved task lines from the unit of work's change
 * tracker.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.TaskProcessor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Common.EntityHelper;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Language;
using Quantum.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Query;
using System.Transactions;

namespace SCM.WMS7.Service.CustomsDeclaration.RENLAVIA
{
    public partial class SkuPickedProcess : IGenerateShippingPickDetailProcess, IPickAdditionProcess, IDataProcessor<shipping_pick_detail>
    {
        CrudRepositoryBase repo;
        IWmsWorkContext unity;
        CacheShippingOrderRelatedData shippingRelatedData;
        UnitOfWork<scmwmsContext> unitofWork;
        UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        IWavePickTaskService wavePickTaskService;
        string skuId;
        string orderId;

        bool isCancelAllocate;
        List<string> pickIds;
        public List<string> ShippingOrderIds { get; private set; }
        decimal pickedQty;

        List<shipping_pick_detail> pickList;
        List<shipping_pick_detail> newPicks;
        UDFSettingDTO udfSetting;
        public Dictionary<shipping_pick_detail, decimal> Data { get; set; }

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public SkuPickedProcess(CrudRepositoryBase repo, IWmsWorkContext unity, CacheShippingOrderRelatedData shippingRelatedData, UnitOfWork<scmwmsContext> unitofWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.repo = repo;
            this.unity = unity;
            this.shippingRelatedData = shippingRelatedData;
            this.unitofWork = unitofWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
            // The wave pick task service comes from the work context rather than the constructor,
            // and TaskPicked and TaskCancleAllocate re-Init it for a task before each call.
            wavePickTaskService = unity.Resolve<IWavePickTaskService>();
        }

        /// <summary>
        /// 取消分配按拣货量生成的拣货记录
        /// </summary>
        public void Init(string orderId, string skuId, List<string> pickIds, decimal pickedQty, List<shipping_pick_detail> newPicks, UDFSettingDTO udfSetting, bool isCancelAllocate)
        {
            this.orderId = orderId;
            this.skuId = skuId;
            this.pickIds = pickIds;
            this.pickedQty = pickedQty;
            this.udfSetting = udfSetting;
            this.newPicks = newPicks;
            this.isCancelAllocate = isCancelAllocate;
        }

        /// <summary>
        /// 根据拣货量生成拣货记录
        /// </summary>
        /// <returns>每个拣货量对应的拣货记录</returns>
        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            Dictionary<shipping_pick_detail, decimal> data = new Dictionary<shipping_pick_detail, decimal>();
            List<shipping_pick_detail> lst = this.repo.GetByQuery<shipping_pick_detail>(a => this.pickIds.Contains(a.PICK_ID) && a.SKU_ID == skuId && a.SHIPPING_ORDER_ID == orderId).ToList();
            //按拣货量生成拣货记录
            decimal sumQty = this.pickedQty;
            // Rows are filled in the order the query returns them, each up to its ALLOCATED_QTY,
            // until the picked quantity runs out. Example: pickedQty 10 over rows allocated 4 and
            // 8 gives 4 and 6; pickedQty 3 gives 3 on the first row only. Any quantity beyond the
            // rows' total allocation is left unassigned.
            foreach (var pick in lst)
            {
                // A row whose ALLOCATED_QTY is null fails this comparison, so it takes the else
                // branch and receives whatever quantity remains.
                if (sumQty >= pick.ALLOCATED_QTY)
                {

                    sumQty -= pick.ALLOCATED_QTY.Value;
                    data.Add(pick, pick.ALLOCATED_QTY.Value);
                }
                else
                {
                    data.Add(pick, sumQty);
                    sumQty = 0;
                }
                // This is also reached when pickedQty starts at 0, so the first row is added with
                // 0 and the loop stops.
                if (sumQty == 0)
                {
                    break;
                }
            }
            // Rows in newPicks are added with their full allocation on top of the spread quantity.
            // Dictionary.Add throws if a key is already present.
            if (newPicks.Any())
            {
                newPicks.ForEach(a =>
                {
                    data.Add(a, a.ALLOCATED_QTY.Value);
                });
            }
            return data;
        }

        /// <summary>
        /// 拆分后ids
        /// </summary>
        /// <param name="splitPickIds"></param>
        public void SetSplitPickedIds(Dictionary<string, string> splitPickIds)
        {
        }

        /// <summary>
        /// 1.拣货
        /// </summary>
        /// <param name="data"></param>
        public void Exceute(List<shipping_pick_detail> data)
        {
            // The pick comes before the UDF update and before any cancel, so the cancel steps see
            // what the pick left. The allocation cancel runs before the task line cancel.
            TaskPicked(data);

            UpdateTaskDetailUdf();

            if (this.isCancelAllocate)
            {
                CancleAllocate(data);
                TaskCancleAllocate(data);
            }
        }

        /// <summary>
        /// 按指定拣货量拣货
        /// </summary>
        /// <param name="data"></param>
        void TaskPicked(List<shipping_pick_detail> data)
        {
            Dictionary<wave_pick_task_detail, decimal> renList = PickByPickQty(data);
            // With no matching task lines, the service is not touched. Only the TASK_ID of the
            // first line is used to Init the service, and all lines are handed to that one task.
            if (!renList.Any()) { return; }
            wavePickTaskService.Init(renList.First().Key.TASK_ID);
            wavePickTaskService.Picked(renList);
        }
        /// <summary>
        /// 按指定拣货量拣货
        /// </summary>
        /// <param name="data"></param>
        Dictionary<wave_pick_task_detail, decimal> PickByPickQty(List<shipping_pick_detail> data)
        {
            Dictionary<wave_pick_task_detail, decimal> renList = new Dictionary<wave_pick_task_detail, decimal>();
            List<string> pickIds = data.Select(a => a.PICK_ID).Distinct().ToList();
            List<wave_pick_task_detail> ws = repo.GetQueryableByQuery<wave_pick_task_detail>(a => pickIds.Contains(a.PICK_ID) && a.SKU_ID == this.skuId 
            && a.SHIPPING_ORDER_ID == orderId, false).ToList();
            // This uses the same spreading as GetProcessData, but each task line is capped by its
            // current PICKED_QTY. Example: pickedQty 5 over lines with PICKED_QTY 2 and 6 gives 2
            // and 3.
            decimal sumQty = pickedQty;
            foreach (var w in ws)
            {
                if (sumQty >= w.PICKED_QTY)
                {

                    sumQty -= w.PICKED_QTY.Value;
                    renList.Add(w, w.PICKED_QTY.Value);
                }
                else
                {
                    renList.Add(w, sumQty);
                    sumQty = 0;
                }
                if (sumQty == 0)
                {
                    break;
                }
            }
            return renList;
        }



        /// <summary>
        /// 更新拣货明细的udf
        /// </summary>
        /// <returns></returns>
        void UpdateTaskDetailUdf()
        {
            // Each selected pick row of the order and SKU gets the configured UDF1 to UDF3 values
            // put in front of its current values. A null on either side counts as an empty string
            // in C# concatenation, so "A" + null gives "A".
            foreach (var n in this.repo.GetQueryableByQuery<shipping_pick_detail>
                (a => this.pickIds.Contains(a.PICK_ID) && a.SKU_ID == this.skuId && a.SHIPPING_ORDER_ID == orderId, false).ToList())
            {
                n.PICK_UDF1 = udfSetting.UDF1 + n.PICK_UDF1;
                n.PICK_UDF2 = udfSetting.UDF2 + n.PICK_UDF2;
                n.PICK_UDF3 = udfSetting.UDF3 + n.PICK_UDF3;
            }
        }


        /// <summary>
        /// The pick rows of this pick: those just picked and the other rows of the given PICK_IDs of
        /// the order and SKU (tracked, so they carry the quantities the pick left).
        /// </summary>
        List<shipping_pick_detail> GetOrderPicks(List<shipping_pick_detail> data)
        {
            return data.Union(repo.GetByQuery<shipping_pick_detail>(a => this.pickIds.Contains(a.PICK_ID) && a.SKU_ID == skuId && a.SHIPPING_ORDER_ID == orderId)).ToList();
        }

        /// <summary>
        /// Cancels the allocation the pick rows still hold after the pick (GenerateCancelPickData), line by
        /// line; rows may be part picked, so this is the cancel without the New-status check (ReviewCancelAllocate).
        /// </summary>
        void CancleAllocate(List<shipping_pick_detail> data)
        {
            var allocationProc = unity.Resolve<Common.Processor.AllocationProcessor>();
            allocationProc.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true });
            // The order was picked in this same unit of work, so its flow status is not checked again.
            allocationProc.IgnoreStatus();
            // Only rows still holding allocation are cancelled. They are grouped so that each
            // order line's detail is loaded once and its rows are cancelled together.
            foreach (var linePicks in GenerateCancelPickData(GetOrderPicks(data)).Keys.GroupBy(a => new { a.SHIPPING_ORDER_ID, a.ORDER_LINE_ID }))
            {
                var detail = repo.Get<shipping_order_detail>(a => a.SHIPPING_ORDER_ID == linePicks.Key.SHIPPING_ORDER_ID && a.LINE_ID == linePicks.Key.ORDER_LINE_ID);
                allocationProc.SetProcessData(detail, true, true, null, false);
                allocationProc.ReviewCancelAllocate(linePicks.ToList());
            }
        }

        /// <summary>
        /// Cancels the wave pick task lines still open (New) for the pick rows of this pick, in full,
        /// through the wave pick task service (as GenerateCancelAllocateByWaveProcess does); lines the
        /// pick split off and not yet saved are taken from the unit of work.
        /// </summary>
        void TaskCancleAllocate(List<shipping_pick_detail> data)
        {
            var ids = GetOrderPicks(data).Select(a => a.PICK_ID).Distinct().ToList();
            // Task lines added in this unit of work but not yet saved are not returned by the
            // repository query, so they are taken from the change tracker. Union drops any line
            // that appears in both sets.
            var added = unitofWork.DataContext.ChangeTracker.Entries<wave_pick_task_detail>()
                .Where(e => e.State == Microsoft.EntityFrameworkCore.EntityState.Added).Select(e => e.Entity);
            var openDetails = repo.GetByQuery<wave_pick_task_detail>(a => ids.Contains(a.PICK_ID)).Union(added)
                .Where(a => ids.Contains(a.PICK_ID) && a.PICK_STATUS == (decimal)DTO.Enum.OrderStatus.New).ToList();
            foreach (var task in openDetails.GroupBy(a => a.TASK_ID))
            {
                wavePickTaskService.Init(task.Key);
                // Each line is cancelled for its full PICKED_QTY, or 0 when that is null.
                wavePickTaskService.Cancel(task.ToDictionary(a => a, a => a.PICKED_QTY ?? 0));
            }
        }

        /// <summary>
        /// Maps each pick row to its remaining ALLOCATED_QTY and leaves out rows with null, zero or
        /// negative allocation. Example: rows at 0, 3 and null give one entry of 3.
        /// </summary>
        Dictionary<shipping_pick_detail, decimal> GenerateCancelPickData(List<shipping_pick_detail> orderPicks)
        {
            Dictionary<shipping_pick_detail, decimal> data = new Dictionary<shipping_pick_detail, decimal>();
            foreach (var pick in orderPicks)
            {
                if (pick.ALLOCATED_QTY != null && pick.ALLOCATED_QTY > 0)
                {
                    data.Add(pick, pick.ALLOCATED_QTY ?? 0);
                }
            }
            return data;
        }
    }
}
