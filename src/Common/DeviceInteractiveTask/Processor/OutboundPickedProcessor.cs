/*
 * Filters incoming pick-detail tasks against the current execution detail, runs the pick on what
 * remains, then hands the same picks to the inherited LPN-move step. When no execution detail is
 * set, quantities come from processData, matched to picks by order and detail ID, with each pick's
 * full allocated quantity as fallback. Wave IDs collected in waveIds are updated afterwards in
 * AfterExecute, either inline or on a background task context.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using System.Collections.Generic;
using System.Linq;
using static Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor
{
    public partial class OutboundPickedProcessor : GrayBoxLpnMoveProcessor
    {
        private IWmsWorkContext unity;

        private PickProcessor service;
        private CrudRepositoryBase repo;
        private List<string> waveIds;
        private ShippingOrderRelatedData relatedData;
        List<shipping_pick_detail> pickedData;
        /// <summary>
        /// Returns null when the tasks are not a shipping_pick_detail array, and returns the input
        /// unfiltered when ExecDetail is null or the array is empty.
        /// </summary>
        private List<shipping_pick_detail> BeforeFilter(ITaskData[] taskDatas)
        {
            shipping_pick_detail[] pickedDatas = taskDatas as shipping_pick_detail[];

            if (ExecDetail != null && pickedDatas != null && pickedDatas.Length > 0)
            {
                SearchParameters parameters = new SearchParameters();

                // The condition is built from ExecDetail's values; the listed names include the
                // three target fields that BeforePickExec later copies onto each pick.
                CommonMethod.GetSqlWhereByModel(parameters, ExecDetail, "",true,false,false, true, new List<string>() { "SKU_NAME", "TO_LOC", "TO_LPN_ID", "TO_CASE_ID"});

                pickedDatas = pickedDatas.ToList().AsQueryable().Where(parameters.QueryModel).ToArray();

            }

            return pickedDatas?.ToList() ;
        }

        protected override bool IsSupportExecuteByDetail { get { return true; } }

        /// <summary>
        /// Stops silently when filtering leaves nothing, so neither the pick nor the LPN move runs
        /// for non-matching tasks.
        /// </summary>
        protected override void DoExecute(ITaskData[] taskDatas)
        {
            List<shipping_pick_detail> pickDatas = BeforeFilter(taskDatas);
            if (pickDatas == null || !pickDatas.Any())
            {
                return;
            }

            Execute(pickDatas);
            LpnMove(pickDatas);
        }

        private void LpnMove(List<shipping_pick_detail> picks)
        {
            // Each distinct source LPN is checked once before the base move runs.
            CheckLpnUnique(picks.Select(n => n.LPN_ID).Distinct().ToList());

            ITaskData[] pickedDatas = picks.ToArray();

            base.DoExecute(pickedDatas);
        }

        /// <summary>
        /// By-quantity mode spreads EXECUTE_QTY over picks in list order: with 10 to execute and
        /// picks allocated 6 and 8, the first gets 6, the second gets the remaining 4, then the
        /// loop stops.
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> BeforePickExec(List<shipping_pick_detail> picks)
        {
            if (ExecDetail != null)
            {
                decimal execQty = ExecDetail.EXECUTE_QTY;

                Dictionary<shipping_pick_detail, decimal> pickDatas = new Dictionary<shipping_pick_detail, decimal>();

                foreach (shipping_pick_detail pick in picks)
                {
                    if (isByQtyExec)
                    {
                        // Only part of this pick fits, so it takes all that is left and the
                        // remaining quantity drops to zero.
                        if (pick.ALLOCATED_QTY > execQty)
                        {
                            pickDatas.Add(pick, execQty);
                            execQty = 0;
                        }
                        else
                        {
                            pickDatas.Add(pick, pick.ALLOCATED_QTY.GetValueOrDefault());
                            execQty -= pick.ALLOCATED_QTY.GetValueOrDefault();
                        }
                    }

                    // Non-empty target location, LPN and case on ExecDetail overwrite the pick's
                    // own values for every pick visited.
                    if (!CommonMethod.CheckIsNull(ExecDetail.TO_LOC))
                    {
                        pick.TO_LOC = ExecDetail.TO_LOC;
                    }

                    if(!CommonMethod.CheckIsNull(ExecDetail.TO_LPN_ID))
                    {
                        pick.TO_LPN_ID = ExecDetail.TO_LPN_ID;
                    }

                    if (!CommonMethod.CheckIsNull(ExecDetail.TO_CASE_ID))
                    {
                        pick.TO_CASE_ID = ExecDetail.TO_CASE_ID;
                    }

                    // Outside by-quantity mode nothing was added above, so each pick is taken with
                    // its full allocated quantity.
                    if (!pickDatas.ContainsKey(pick))
                    {
                        pickDatas.Add(pick, pick.ALLOCATED_QTY.GetValueOrDefault());
                    }

                    if (isByQtyExec && execQty == 0) break;
                }

                return pickDatas;
            }
            else
            {
                Dictionary<shipping_pick_detail, decimal> pickDatas = GenerateProcessData(picks);

                // An empty match from processData falls back to every pick at its allocated
                // quantity (null counts as zero).
                return pickDatas.Count > 0 ? pickDatas : picks.ToDictionary(k => k, v => v.ALLOCATED_QTY.GetValueOrDefault());
            }
        }

        /// <summary>
        /// Entries with quantity zero are skipped, and entries whose order and detail ID match no
        /// task are dropped.
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> GenerateProcessData(List<shipping_pick_detail> tasks)
        {
            if (processData == null)
            {
                return new Dictionary<shipping_pick_detail, decimal>();
            }

            Dictionary<shipping_pick_detail, decimal> pickDatas = new Dictionary<shipping_pick_detail, decimal>();

            foreach (var process in processData)
            {
                if (process.Value == 0)
                {
                    continue;
                }

                var detail = process.Key;
                var pick = tasks.FirstOrDefault(n => n.SHIPPING_ORDER_ID == detail.ORDER_ID && n.PICK_ID == detail.DETAIL_ID);

                if (pick != null)
                {
                    pickDatas.Add(pick, process.Value);
                }
            }

            return pickDatas;
        }

        public List<shipping_pick_detail> GetPickedData()
        {
            return this.pickedData;
        }

        public override void Cancel(ITaskData[] taskDatas)
        {
            // A task array of another runtime type reaches the typed overload as null.
            Cancel(taskDatas as shipping_pick_detail[]);
        }


        public override void AfterExecute(bool isRunAsync = false)
        {
            if (waveIds != null && waveIds.Count > 0)
            {
                if (isRunAsync)
                {
                    // The wave list is passed in as the task's state and cast back inside the
                    // delegate.
                    new TaskContextWithWh(unity).RunAsync((ids, taskUnity) =>
                    {
                        UpdateWave(ids as IEnumerable<string>);
                    }, waveIds);
                }
                else
                {
                    UpdateWave(waveIds);
                }
            }
        }
    }
}
