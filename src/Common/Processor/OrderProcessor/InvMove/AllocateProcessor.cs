/*
 * Runs the allocate step of a stock move order by handing each order line to a per-line allocate
 * processor and collecting the pick details it returns for that line. One of the SetProcessData
 * overloads must be called before running, because Processor and CancelProcessor walk the lines
 * set there. While lines run in order, the quantity already taken from each lot, location, LPN and
 * case key is recorded per SKU and fed to the next line of the same SKU. Cancelling rebuilds the
 * line-to-picks map from saved pick details, and UpdateMoveInfo sets or clears the order's assign
 * user and date.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Extension;
using SCM.WMS7.Service.Common.Processor.DetailProcessor.InvMove;
using SCM.WMS7.Service.Common.Processor.DetailProcessor.InvMoveFlow;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Extension.Exceptions;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor.InvMove
{
    public class AllocateProcessor : InvMoveFlowAbstratorProcessor
    {
        private SCM.WMS7.Service.Common.Processor.DetailProcessor.InvMove.AllocateProcessor detailProcessor;
        /// <summary>
        /// Result map from each move line to the pick details allocated for it; Data flattens it.
        /// </summary>
        private Dictionary<inv_move_detail, List<inv_move_pick_detail>> processData;
        private List<inv_move_detail> details;
        private List<inv_move_detail> ProcessDetails => details;

        public AllocateProcessor()
        {
        }

        public AllocateProcessor(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
            detailProcessor = new SCM.WMS7.Service.Common.Processor.DetailProcessor.InvMove.AllocateProcessor(unity);
        }
        /// <summary>
        /// SKU ID to (inventory key to quantity already allocated in this run); set to null on each
        /// SetProcessData and created on first read.
        /// </summary>
        private Dictionary<string, Dictionary<string, decimal>> skuAllocatedInvs;

        public override int Step
        {
            get
            {
                return InvMoveStatus.Allocated;
            }
        }

        public string Description
        {
            get
            {
                return C.R("分配");
            }
        }

        public void SetProcessData(List<inv_move_detail> processData)
        {
            // Starting a new run empties the result map and drops earlier per-SKU allocation
            // records.
            this.details = processData;
            this.processData = new Dictionary<inv_move_detail, List<inv_move_pick_detail>>();
            this.skuAllocatedInvs = null;
        }

        public void SetProcessData(List<inv_move_pick_detail> processData)
        {
            // Saved picks are grouped by line first, so that each line in details is also a key of
            // processSaveData, which Processor indexes per line.
            this.processSaveData = GenerateCancelProcessData(processData);
            this.SetProcessData(this.processSaveData.Keys.ToList());
        }

        private Dictionary<inv_move_detail, decimal> canMoveDatas;
        public void SetProcessData(Dictionary<inv_move_detail, decimal> moveDatas)
        {
            this.SetProcessData(moveDatas.Keys.ToList());
            // Processor reads canMoveDatas[n] for each line, which works because every line comes
            // from these same keys.
            this.canMoveDatas = moveDatas;
        }

        public List<inv_move_pick_detail> Data
        {
            get
            {
                // Every pick from every line, in one list; processData must not be null here.
                return processData.SelectMany(n => n.Value).ToList();
            }
        }

        protected override void Reset()
        {
            base.Reset();
        }

        protected void ClearProcessData()
        {
            this.processData = null;
        }

        public void SetCancelProcessData(List<inv_move_pick_detail> processCancelData)
        {
            // Cancel input: CancelProcessor looks up processData[n] for each line, and
            // GenerateCancelProcessData also sets details to the loaded lines.
            this.processData = GenerateCancelProcessData(processCancelData);
        }

        private List<inv_move_detail> GetDetails(ICollection<decimal> lineIds)
        {
            // Blocks on the async query; only lines of the current order whose LINE_ID is in
            // lineIds are returned.
            return this.repo.GetByQueryAsync<inv_move_detail>(n => n.MOVE_ID == this.RelatedData.OrderId && lineIds.Contains(n.LINE_ID)).Result;
        }

        private Dictionary<inv_move_detail, List<inv_move_pick_detail>> GenerateCancelProcessData(List<inv_move_pick_detail> processCancelHistoryData)
        {
            Dictionary<inv_move_detail, List<inv_move_pick_detail>> res = new Dictionary<inv_move_detail, List<inv_move_pick_detail>>();
            if (processCancelHistoryData != null && processCancelHistoryData.Count > 0)
            {
                var processCancelletailIds = processCancelHistoryData.OrderBy(o => o.LINE_ID).GroupBy(n => n.LINE_ID);
                var ids = processCancelletailIds.Select(n => n.Key).ToList();
                this.details = this.GetDetails(ids);
                foreach (var item in processCancelletailIds)
                {
                    var detailInfo = this.details.FirstOrDefault(n => n.LINE_ID == item.Key);
                    // Picks whose LINE_ID matches no loaded line are dropped.
                    if (detailInfo != null)
                    {
                        res.Add(detailInfo, item.ToList());
                    }
                }
            }

            return res;
        }

        Dictionary<string, Dictionary<string, decimal>> SkuAllocatedInvs
        {
            get
            {
                // Created lazily, so this property never returns null.
                if (this.skuAllocatedInvs == null)
                {
                    this.skuAllocatedInvs = new Dictionary<string, Dictionary<string, decimal>>();
                }
                return this.skuAllocatedInvs;
            }
        }

        private Dictionary<inv_move_detail, List<inv_move_pick_detail>> processSaveData = null;
        protected override void Processor()
        {
            this.detailProcessor.SetRelatedData(this.RelatedData);

            this.ProcessDetails.ForEach(n =>
            {
                // Allocation is automatic; the movable quantity comes from canMoveDatas when set
                // and is 0 otherwise.
                this.detailProcessor.SetProcessData(n, isAutoAllocate: true, this.inventoryExecuteType, this.canMoveDatas == null ? 0 : this.canMoveDatas[n]);

                if (this.SkuAllocatedInvs != null && this.SkuAllocatedInvs.ContainsKey(n.SKU_ID))
                {
                    // Earlier lines of the same SKU have already used these quantities, so the
                    // detail processor is told about them before it allocates.
                    this.detailProcessor.SetInvKeyQtyDatas(this.SkuAllocatedInvs[n.SKU_ID]);
                }

                if (this.processSaveData != null)
                {
                    // Saved picks for this line are passed on when the run came from the
                    // pick-detail overload.
                    this.detailProcessor.SetSaveAllocateDatas(this.processSaveData[n]);
                }

                this.detailProcessor.Exceute();

                if (this.detailProcessor.PickDetails != null && this.detailProcessor.PickDetails.Any())
                {
                    // Recorded only when picks were produced, so later lines of the same SKU see
                    // them.
                    this.RecordAlreadyAllocateInvs(n.SKU_ID, this.detailProcessor.PickDetails);
                }

                // A line that is seen again gets its new picks appended instead of replacing the
                // earlier ones.
                if (!this.processData.ContainsKey(n))
                {
                    this.processData.Add(n, this.detailProcessor.PickDetails);
                }
                else
                {
                    this.processData[n].AddRange(this.detailProcessor.PickDetails);
                }
            });

            // Adds every MOVE_QTY in the result map to the running total, counting a null quantity
            // as 0.
            totalQty += Data.Sum(s => s.MOVE_QTY).GetValueOrDefault();
            RelatedData.AttachPicks(Data);
        }

        protected override void CancelProcessor()
        {
            // With IsForward set, UpdateMoveInfo clears the assign user and date.
            this.IsForward = true;
            this.detailProcessor.SetRelatedData(this.RelatedData);

            this.ProcessDetails.ForEach(n =>
            {
                // No movable quantity is passed; the detail processor works from the line's
                // existing picks.
                this.detailProcessor.SetProcessData(n, isAutoAllocate: true, this.inventoryExecuteType, 0);
                this.detailProcessor.SetPicks(this.processData[n]);
                this.detailProcessor.Cancel();
            });

            totalQty += Data.Sum(s => s.MOVE_QTY).GetValueOrDefault();
        }

        /// <summary>
        /// 记录已经使用的库存信息
        /// </summary>
        private void RecordAlreadyAllocateInvs(string skuId, List<inv_move_pick_detail> pickDetails)
        {
            if (!this.SkuAllocatedInvs.ContainsKey(skuId))
            {
                this.SkuAllocatedInvs.Add(skuId, new Dictionary<string, decimal>());
            }

            var skuInfo = this.SkuAllocatedInvs[skuId];
            // One key per lot, location, LPN and case combination, so picks that share all four
            // are summed together.
            var invGroups = pickDetails.GroupBy(n => CommonMethod.GenerateUniqueKey(n.LOT, n.LOC, n.LPN_ID, n.CASE_ID));

            foreach (var group in invGroups)
            {
                if (!skuInfo.ContainsKey(group.Key))
                {
                    skuInfo.Add(group.Key, 0);
                }

                // E.g. picks of 3 and 2 on one key add 5; a later line of the same SKU taking 4
                // more from that key brings it to 9.
                skuInfo[group.Key] += group.Sum(n => n.MOVE_QTY).GetValueOrDefault();
            }
        }

        protected override void UpdateMoveInfo(decimal moveQty)
        {
            // Running forward stamps the current user and time; a reverse run clears both.
            if (!this.IsForward)
            {
                this.Order.MOVE_ASSIGN_BY = this.LoginUser.UserID;
                this.Order.MOVE_ASSIGN_DATE = DateTime.Now;
            }
            else
            {
                this.Order.MOVE_ASSIGN_BY = null;
                this.Order.MOVE_ASSIGN_DATE = null;
            }
        }
    }
}
