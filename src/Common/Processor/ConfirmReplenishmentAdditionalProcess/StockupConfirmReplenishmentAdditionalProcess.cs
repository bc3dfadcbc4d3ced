/*
 * Handles stockup details tied to the original source LPN given in the options, and does nothing
 * when that LPN is empty. Otherwise it loads new-status stockup details on that LPN and runs the
 * stockup confirmation processor on them. Returned rows that have generated tasks are grouped by
 * shipping order. Each group's task details, matched by order and stockup line, go through the
 * task confirmation processor, which carries the stockup processor's ConfirmInvInfo. SetOptions
 * must be called before Exceute, because options is read without a null check.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.ConfirmReplenishmentAdditionalProcess
{
    public class StockupConfirmReplenishmentAdditionalProcess : IConfirmReplenishmentAdditionalProcess
    {
        private ReplenishmentOptions options;
        private CrudRepositoryBase repo;
        private ConfirmReplenishmentForStockupDetailProcess replenishmentForStockupDetailProcess;
        private ConfirmReplenishmentForTaskDetailProcess replenishmentForTaskDetailProcess;

        public StockupConfirmReplenishmentAdditionalProcess(CrudRepositoryBase repo,
                                                            ConfirmReplenishmentForStockupDetailProcess replenishmentForStockupDetailProcess,
                                                            ConfirmReplenishmentForTaskDetailProcess replenishmentForTaskDetailProcess)
        {
            this.repo = repo;
            this.replenishmentForStockupDetailProcess = replenishmentForStockupDetailProcess;
            this.replenishmentForTaskDetailProcess = replenishmentForTaskDetailProcess;
        }

        public void SetOptions(ReplenishmentOptions options)
        {
            this.options = options;
        }

        public void Exceute(replenishment rep, List<inv_move_pick_detail> invMovePicks)
        {
            if (string.IsNullOrEmpty(CommonMethod.GetRealString(options.OrgFromLpnId)))
            {
                return;
            }

            var applyInvs = repo.GetByQuery<shipping_stockup_detail>(n => n.STOCKUP_STATUS_SC == OrderStockupStatus.New && n.LPN_ID ==options.OrgFromLpnId);

            if (applyInvs.Count == 0)
            {
                return;
            }

            replenishmentForStockupDetailProcess.Init(applyInvs, options);
            replenishmentForStockupDetailProcess.Exceute();

            if(replenishmentForStockupDetailProcess.Data.Count ==0)
            {
                return;
            }

            // Only rows flagged Y have task details to update.
            var dataGroups = replenishmentForStockupDetailProcess.Data.Where(n => n.IS_GENERATED_TASK == "Y").GroupBy(n => n.SHIPPING_ORDER_ID);

            // Set once before the loop; ConfirmReplenishmentForTaskDetailProcess keeps it across
            // the Init calls below.
            replenishmentForTaskDetailProcess.SetConfirmInvInfo(replenishmentForStockupDetailProcess.ConfirmInvInfo);

            foreach (var g in dataGroups)
            {
                string orderId = g.Key;
                // Line IDs are cast to decimal? so Contains can compare them with STOCKUP_LINE_ID
                // in the query.
                var lineIds = g.Select(n => n.LINE_ID).Cast<decimal?>().ToArray();

                var taskDetails = repo.GetByQuery<wave_pick_task_detail>(n => n.SHIPPING_ORDER_ID == orderId && lineIds.Contains(n.STOCKUP_LINE_ID));

                replenishmentForTaskDetailProcess.Init(taskDetails);
                replenishmentForTaskDetailProcess.Exceute();
            }
        }
    }
}
