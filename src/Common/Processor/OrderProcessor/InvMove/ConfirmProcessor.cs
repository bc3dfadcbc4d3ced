/*
 * Runs the confirm step of a stock move order by handing each order line, with its pick details,
 * to a per-line confirm processor and adding the confirmed quantity to a running total.
 * SetProcessData with a pick list groups the picks by LINE_ID, loads those lines of the order and
 * sets them as the lines to process. Processor then looks up each line's picks in that map.
 * UpdateMoveInfo stamps or clears the confirm user and date and then updates the order's
 * TOTAL_CONFIRM_QTY through one SQL update, failing unless exactly one row changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Processor.DetailProcessor.InvMove;
using SCM.WMS7.Service.Common.Processor.DetailProcessor.InvMoveFlow;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Extension;
using SCM.WMS7.Extension.Exceptions;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor.InvMove
{
    public class ConfirmProcessor : InvMoveFlowAbstratorProcessor
    {
        private SCM.WMS7.Service.Common.Processor.DetailProcessor.InvMove.ConfirmProcessor detailProcessor;
        /// <summary>
        /// Map from each move line to the pick details to confirm for it.
        /// </summary>
        private Dictionary<inv_move_detail, List<inv_move_pick_detail>> processData;
        private List<inv_move_detail> details;
        private List<inv_move_detail> ProcessDetails => details;

        public ConfirmProcessor()
        {
        }

        public ConfirmProcessor(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
            detailProcessor = new SCM.WMS7.Service.Common.Processor.DetailProcessor.InvMove.ConfirmProcessor(unity);
        }
        public override int Step
        {
            get
            {
                return InvMoveStatus.Confirmed;
            }
        }
        /// <summary>
        /// 处理描述
        /// </summary>
        public string Description
        {
            get
            {
                return C.R("确认");
            }
        }

        public List<inv_move_pick_detail> Data
        {
            get
            {
                return this.processData.SelectMany(n => n.Value).ToList();
            }
        }

        protected void ClearProcessData()
        {
            this.processData = null;
        }

        private List<inv_move_detail> GetDetails(ICollection<decimal> lineIds)
        {
            // Blocks on the async query; only lines of the current order whose LINE_ID is in
            // lineIds are returned.
            return this.repo.GetByQueryAsync<inv_move_detail>(n => n.MOVE_ID == this.Order.MOVE_ID && lineIds.Contains(n.LINE_ID)).Result;
        }

        private Dictionary<inv_move_detail, List<inv_move_pick_detail>> GenerateProcessData(List<inv_move_pick_detail> processData)
        {
            Dictionary<inv_move_detail, List<inv_move_pick_detail>> res = new Dictionary<inv_move_detail, List<inv_move_pick_detail>>();
            if (processData != null && processData.Count > 0)
            {
                // Groups come out in ascending LINE_ID order, and this also sets details, which
                // Processor walks.
                var processCancelletailIds = processData.OrderBy(o => o.LINE_ID).GroupBy(n => n.LINE_ID);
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

        public void SetProcessData(List<inv_move_pick_detail> pickDatas)
        {
            this.SetProcessData(this.GenerateProcessData(pickDatas));
        }

        /// <summary>
        /// Only replaces the map; Processor walks details, which this overload does not set.
        /// </summary>
        public void SetProcessData(Dictionary<inv_move_detail, List<inv_move_pick_detail>> processData)
        {
            this.processData = processData;
        }

        protected override void Processor()
        {
            this.detailProcessor.SetRelatedData(this.RelatedData);

            this.ProcessDetails.ForEach(n =>
            {
                this.detailProcessor.SetProcessData(n, this.inventoryExecuteType);
                // Each processed line must be a key of processData.
                this.detailProcessor.SetPickDetails(this.processData[n]);
                this.detailProcessor.Exceute();
            });

            // Adds every MOVE_QTY in the map to the running total, counting a null quantity as 0.
            totalQty += Data.Sum(s => s.MOVE_QTY).GetValueOrDefault();
        }


        protected override void UpdateMoveInfo(decimal moveQty)
        {
            // Running forward stamps the current user and time; a reverse run clears both.
            if (!this.IsForward)
            {
                Order.MOVE_CONFIRM_BY = this.LoginUser.UserID;
                Order.MOVE_CONFIRM_DATE = DateTime.Now;
            }
            else
            {
                Order.MOVE_CONFIRM_BY = null;
                Order.MOVE_CONFIRM_DATE = null;
            }

            this.UpdateOrderInfo(moveQty);
        }

        private void UpdateOrderInfo(decimal ConfirmQty)
        {
            // Updates TOTAL_CONFIRM_QTY on the inv_move row with this MOVE_ID by ConfirmQty,
            // passing !IsForward to the shared helper along with the unit of work and its SQL
            // runner.
            var updateCount = CommonMethod.ExecuteUpdateQtySqlCommand(
                unitOfWorkWrap.UnitOfWork,
                "inv_move",
                new Dictionary<string, decimal>
                {
                    { "TOTAL_CONFIRM_QTY",ConfirmQty},
                },
                new Dictionary<string, string>
                {
                    { "MOVE_ID",Order.MOVE_ID }
                },
                !this.IsForward,
                this.unitOfWorkWrap.ExecuteSql);

            // Any count other than one matched row, whether zero or several, aborts with a
            // BusinessException.
            if (updateCount != 1)
            {
                throw new BusinessException("更新移动确认数量错误");
            }
        }
    }
}
