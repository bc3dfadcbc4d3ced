/*
 * Cancels stockup records of a VAS order, chosen by their GUIDs. SetProcessData must run first: it
 * stores the GUIDs and clears the cached order lines. ProcessData then resolves those GUIDs to the
 * order details they belong to. DoProcess checks three things: the GUIDs are not empty, all of
 * them exist, and none is picked or referenced by a pick detail. It then deletes each line's
 * stockups and lowers that line's stockup quantity. UpdateOrderInfo sets the order's stockup
 * status from the quantities that remain.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    public class CancelStockupProcessor : VasOrderCancelFlowAbstratorProcessor, IVasOrderCancelStockupDataProvide
    {
        /// <summary>
        /// Set only by SetProcessData; every check, lookup and deletion in this class keys on this
        /// list.
        /// </summary>
        private List<string> stockupGuids;
        /// <summary>
        /// Lazily filled cache of the affected order details, cleared whenever SetProcessData runs.
        /// </summary>
        private List<vas_order_detail> processData;
        public CancelStockupProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        private List<vas_order_detail> ProcessData
        {
            get
            {
                if (processData == null)
                {
                    var lineIds = relatedData.GetStockups(stockupGuids).Select(n => n.ORDER_LINE_ID.ToIntNum()).Distinct().ToList();
                    processData = relatedData.GetDetails(lineIds);
                }
                return processData;
            }
        }

        protected override List<vas_order_detail> ProcessOrderDetails => ProcessData;


        public override int Step => VasOrderStep.Stockup;

        protected override void DoProcess()
        {
            CheckHasProcessData();
            CheckStockupExist();
            CheckCanCancelStockup();
            // Grouping by order line lets each detail below remove exactly the stockups that
            // belong to it.
            var stockups = relatedData.GetStockups(stockupGuids).GroupBy(n => n.ORDER_LINE_ID).ToDictionary(n => n.Key, n => n.ToList());
            foreach (var detail in ProcessData)
            {
                var details = stockups[detail.LINE_ID];
                // The deletion is only queued on unitOfWork, together with the detail change made
                // next.
                unitOfWork.Delete(details);
                UpdateDetail(detail, details);
            }
        }

        private void UpdateDetail(vas_order_detail detail, List<production_stockup_detail> stockups)
        {
            // Example: a detail with 10 stocked, cancelling stockups of 4 and 6, goes to 0 and
            // status New; cancelling only 4 leaves 6 and PartStockup.
            detail.STOCKUP_QTY = detail.STOCKUP_QTY - stockups.Sum(n => n.STOCKUP_QTY);
            detail.STOCKUP_STATUS_SC = detail.STOCKUP_QTY == 0 ? OrderStockupStatus.New : OrderStockupStatus.PartStockup;
        }

        /// <summary>
        /// True when any processed detail still has stockup quantity, or, if the order has more
        /// details than were processed, when any of all its details does.
        /// </summary>
        protected override bool IsStepProcessing()
        {
            if (ProcessOrderDetails.Any(n => n.STOCKUP_QTY > 0))
            {
                return true;
            }
            if (AllOrderDetails.Count > ProcessOrderDetails.Count)
            {
                if (AllOrderDetails.Any(n => n.STOCKUP_QTY > 0))
                {
                    return true;
                }
            }
            return false;
        }

        protected override void UpdateOrderInfo()
        {
            Order.STOCKUP_STATUS_SC = IsStepProcessing()
                ? OrderStockupStatus.PartStockup
                : OrderStockupStatus.New;
        }

        #region 检查

        private void CheckHasProcessData()
        {
            // An empty GUID list is a business error, so no cancel ever runs with nothing to do.
            if (stockupGuids.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有需要取消备货的数据"), C.R("VAS_ORDER_ID"), Order.VAS_ORDER_ID));
            }
        }

        private void CheckStockupExist()
        {
            var stockups = relatedData.GetStockups(stockupGuids);
            // Example: 3 GUIDs with 2 found means the missing GUID is listed in the error message.
            if (stockups.Count < stockupGuids.Count)
            {
                var noExists = stockupGuids.Except(stockups.Select(n => n.GUID)).ToArray();
                throw new BusinessException(string.Format(C.R("{0}[{1}]备货明细[{2}]不存在或已删除"), C.R("VAS_ORDER_ID"), Order.VAS_ORDER_ID, noExists.Plain()));
            }
        }

        private void CheckCanCancelStockup()
        {
            // A stockup with any picked quantity blocks the whole cancel, and every offending GUID
            // is reported.
            var hasPickQtys = relatedData.GetStockups(stockupGuids).Where(n => n.PICKED_QTY > 0).ToArray();
            if (hasPickQtys.Length > 0)
            {
                var guids = hasPickQtys.Select(n => n.GUID).ToArray();
                throw new BusinessException(string.Format(C.R("{0}[{1}]备货明细[{2}]已拣货"), C.R("VAS_ORDER_ID"), Order.VAS_ORDER_ID, guids.Plain()));
            }

            // Pick details still pointing at a stockup also block the cancel, even when nothing
            // has been picked yet.
            var hasPicks = relatedData.GetPickDetails().Where(w => stockupGuids.Contains(w.STOCKUP_GUID)).ToList();

            if (hasPicks.Count > 0)
            {
                var stockupGuidArr = hasPicks.Select(n => n.STOCKUP_GUID).Distinct().ToArray();
                throw new BusinessException(string.Format(C.R("{0}[{1}]备货明细[{2}]存在分配明细"), C.R("VAS_ORDER_ID"), Order.VAS_ORDER_ID, stockupGuidArr.Plain()));
            }
        }
        #endregion

        public void SetProcessData(List<string> stockupGuids)
        {
            // Clearing the cache makes the next ProcessData read re-resolve the order lines for
            // the new GUIDs.
            this.processData = null;
            this.stockupGuids = stockupGuids;
        }
    }
}
