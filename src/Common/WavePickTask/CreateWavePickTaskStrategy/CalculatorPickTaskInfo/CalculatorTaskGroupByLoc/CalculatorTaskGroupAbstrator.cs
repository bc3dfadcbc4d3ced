/*
 * Groups pick task details into tasks by pick location. Details of the subclass's mode are sorted
 * by location group, logical pick location and location, then all details at one location share
 * one generated task id. Subclasses choose which details belong and whether each unit needs its
 * own container, in which case details are split into one-unit pieces. Split-off details are not
 * added to the caller's list; NotifySplitDetails is their only outlet.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskGroupByLoc
{
    public abstract partial class CalculatorTaskGroupAbstrator
    {
        readonly Quantum.Framework.IWmsWorkContext unity;
        CacheOwnerInfo ownerData;
        CacheLocationData locData;
        CacheLotData lotData;
        Service.NextNumGenService genService;
        SCM.WMS7.Service.IService.ISkuPackService skuPackService;
        CrudRepositoryBase crud;

        /// <summary>
        /// Services are resolved once from the work context and held for the object's lifetime.
        /// </summary>
        protected CalculatorTaskGroupAbstrator(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            this.ownerData = unity.Resolve<CacheOwnerInfo>();
            this.locData = unity.Resolve<CacheLocationData>();
            this.lotData = unity.Resolve<CacheLotData>();
            this.genService = unity.Resolve<Service.NextNumGenService>();
            this.skuPackService = unity.Resolve<SCM.WMS7.Service.IService.ISkuPackService>();
            this.crud = unity.Resolve<CrudRepositoryBase>();
        }

        protected LocationRelatedData LocData { get => locData; }
        protected CacheOwnerInfo OwnerData { get => ownerData; }
        protected CrudRepositoryBase Crud { get => crud; }

        /// <summary>
        /// Called with the original detail and the new one after each split, before the new detail
        /// receives its task id.
        /// </summary>
        public Action<WavePickTaskInfo, WavePickTaskInfo> NotifySplitDetails { get; set; }

        public virtual void CalculatorOnePickTask(List<WavePickTaskInfo> details)
        {
            // GroupBy keeps the sorted order within each group and orders the groups by first
            // appearance, so tasks follow the pick sequence.
            foreach (var locGroup in GetPkLogicalDetails(details.Where(n => IsCurrentGroup(n)).ToList()).GroupBy(n => n.Loc).ToList())
            {
                var lpnSkuGroupDetails = locGroup.ToList();
                CalculatorTask(lpnSkuGroupDetails);
            }
        }

        /// <summary>
        /// A new key grouping the pick lines of one task (the task number is given when the task is saved).
        /// </summary>
        protected string GenerateTaskId()
        {
            return CommonMethod.GenerateGUID();
        }

        protected virtual void CalculatorTask(List<WavePickTaskInfo> details)
        {
            // Every detail in the list gets the same id, so one location yields one task.
            var taskId = this.GenerateTaskId();
            foreach (var d in details)
            {
                if (IsOneItemOneContainer(d))
                {
                    d.TaskId = taskId;
                    // Splits off one unit at a time while more than one remains. TaskQty 3 gives
                    // two new one-unit details and leaves 1 on the original; 2.5 leaves 0.5 after
                    // two splits.
                    while (d.TaskQty > 1)
                    {
                        var newDetail = this.SplitDetail(d, 1);
                        newDetail.TaskId = taskId;
                    }
                }
                else
                {
                    d.TaskId = taskId;
                }
            }
        }

        protected virtual bool IsOneItemOneContainer(WavePickTaskInfo d) { return false; }
        protected abstract bool IsCurrentGroup(WavePickTaskInfo detail);

        /// <summary>
        /// The copy shares the Inv, Loc, ToLoc and SkuRep references with the original and carries
        /// only suplureQty, which is taken off the original's TaskQty.
        /// </summary>
        private WavePickTaskInfo SplitDetail(WavePickTaskInfo d, decimal suplureQty)
        {
            var newDetail = new WavePickTaskInfo
            {
                Mode = d.Mode
                , Inv = d.Inv
                , Loc = d.Loc
                , CustomerId = d.CustomerId
                , TaskQty = suplureQty
                , ToLoc = d.ToLoc
                , SkuRep = d.SkuRep
                , WholeCaseFlag = d.WholeCaseFlag
                , PackQty = d.PackQty
                , PackId = d.PackId
            };
            d.TaskQty -= newDetail.TaskQty;
            if (this.NotifySplitDetails != null) this.NotifySplitDetails(d, newDetail);
            return newDetail;
        }
        protected List<WavePickTaskInfo> GetPkLogicalDetails(List<WavePickTaskInfo> details)
        {
            // A null list throws ArgumentNullException; an empty list returns an empty list.
            if (details == null) throw new ArgumentNullException("details", "生成线路托任务备货明细为空");
            return details.OrderBy(n => n.Loc.LOC_GROUP).ThenBy(n => n.Loc.PK_LOGICAL_LOC).ThenBy(n => n.Loc.LOC).ToList();
        }
    }
}
