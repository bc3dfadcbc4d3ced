/*
 * Closes receipt detail lines, either the listed line IDs or every open line of the current order,
 * and then brings the order header, its remark and its process rows in line with the result.
 * Callers pass line IDs through SetProcessData, and a reason and remark through SetCloseReason,
 * before processing. Reset clears the partial-close flag and sets IsProcessIgnoreStatus. Processor
 * decides whether open lines will remain and batch-updates the chosen lines to Closed. That flag
 * then steers UpdateOrderInfo, GetShippingOrderStatus and UpdateOrderProcess: a partial close
 * recomputes the order status and process rows from the lines left open, while a full close stamps
 * CLOSED_DATE and uses the base behaviour.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.Pipeline;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
    public class ReceiptCloseProcessor : InboundFlowDirectionAbstratorProcessor
    {
        /// <summary>
        /// Line IDs to close; null or empty means every open line of the order is closed.
        /// </summary>
        private List<decimal> processData;
        /// <summary>
        /// True when this close leaves some lines of the order open; it is set only in Processor
        /// and cleared by Reset.
        /// </summary>
        private bool isInCompleted = false;
        private string closeReason = null;
        private string remark = null;

        public ReceiptCloseProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        public override int Step => CommonStatus.Closed;

        public override string Description => C.R("关闭");

        protected override bool IsInCompleted => isInCompleted;

        bool IsCompleted => !IsInCompleted;

        public void SetProcessData(List<decimal> processData)
        {
            this.processData = processData;
        }

        public void SetCloseReason(string closeReason, string remark)
        {
            this.closeReason = closeReason;
            this.remark = remark;
        }

        protected override void Reset()
        {
            base.Reset();
            this.isInCompleted = false;
            this.IsProcessIgnoreStatus = true;
        }

        protected override void Processor()
        {
            // Only a line list can make the close partial: with no list the flag keeps the false
            // value from Reset, and the whole order counts as closed.
            if (processData != null && processData.Count > 0)
            {
                // Any open line outside the list means the order stays open after this close.
                isInCompleted = Repo.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == Order.RECEIPT_ID && n.RECEIPT_STATUS_SC != CommonStatus.Closed && !processData.Contains(n.LINE_ID), false).Any();
            }
            QueryModel queryModel = new QueryModel();
            queryModel.Items.Add(new ConditionItem { Field = nameof(receipt_detail.RECEIPT_ID), Value = Order.RECEIPT_ID });
            queryModel.Items.Add(new ConditionItem { Field = nameof(receipt_detail.RECEIPT_STATUS_SC), Method = QueryMethod.NotEqual, Value = CommonStatus.Closed });
            // Without the LINE_ID filter, the batch update closes every line of the receipt that
            // is not yet Closed.
            if (processData != null && processData.Count > 0)
            {
                queryModel.Items.Add(new ConditionItem { Field = nameof(receipt_detail.LINE_ID), Method = QueryMethod.In, Value = processData });
            }
            var loginUser = UserContext.GetLoginUser();
            // userId is null when no user is logged in, and that null is still written to
            // UPDATED_BY.
            string userId = loginUser?.UserID;
            unitofWorkWrap.BatchUpdate<receipt_detail>(queryModel, n => new receipt_detail { RECEIPT_STATUS_SC = CommonStatus.Closed ,UPDATED_BY = userId, UPDATED_DATE = System.DateTime.Now});
        }

        protected override void UpdateOrderInfo()
        {
            if (IsCompleted)
            {
                Order.CLOSED_DATE = System.DateTime.Now;
            }
            // Reason and closer are written only when a reason was supplied, so a close without a
            // reason keeps any earlier values.
            if (!string.IsNullOrEmpty(closeReason))
            {
                Order.ORDER_CLOSE_REASON = closeReason;
                Order.ORDER_CLOSE_BY = UserContext.GetLoginUser()?.UserID;
            }
        }

        protected override void UpdateOrderUdf()
        {
            if (!string.IsNullOrEmpty(remark))
            {
                // The remark is appended rather than replaced, so each close that carries a remark
                // adds another tagged segment.
                Udf.R_REMARK += $"【关闭备注】：{remark}";
            }
        }

        protected override int? GetShippingOrderStatus()
        {
            if (IsInCompleted)
            {
                // For a partial close, the status is derived only from the lines still open; the
                // line filter below drops the lines being closed now.
                var detailQuery = Repo.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == Order.RECEIPT_ID && n.RECEIPT_STATUS_SC != CommonStatus.Closed, true);
                if (processData != null && processData.Count > 0)
                {
                    detailQuery = detailQuery.Where(n => !processData.Contains(n.LINE_ID));
                }
                var status = detailQuery.Select(n => n.RECEIPT_STATUS_SC).Distinct().ToList();
                var approachStatus = RefreshStatus(status);

                RefreshOrderProcess(approachStatus, status);

                return approachStatus;
            }
            return base.GetShippingOrderStatus();
        }

        protected override void UpdateOrderProcess()
        {
            // A partial close already had its process rows rewritten inside
            // GetShippingOrderStatus, so the base update runs only for a full close.
            if (IsInCompleted)
            {
                return;
            }
            base.UpdateOrderProcess();
        }

        /// <summary>
        /// Rewrites the Arrival, Palletized and Receiving process rows from the new order status
        /// and the distinct statuses of the open lines, treating higher status codes as later in
        /// the flow. Example: order PartPalletized with lines {Arrival, Palletized} gives Arrival
        /// Complete, Palletized Processing because one line is below Palletized, and Receiving New.
        /// </summary>
        void RefreshOrderProcess(int orderStatus, List<int> detailStatus)
        {
            List<receipt_process_list> lst = aipq.GetAllProcess();
            foreach (var item in lst.Where(w => new[] { ReceiptStep.Arrival, ReceiptStep.Palletized, ReceiptStep.Receiving }.Contains(w.EXECUTE_RPSTEP_SC)).OrderBy(o => o.SEQ_NO).ToList())
            {
                bool status1 = false, status2 = false;
                if (item.EXECUTE_RPSTEP_SC == ReceiptStep.Arrival)
                {
                    if (orderStatus < ReceiptStatus.PartArrival)
                    {
                        status1 = true;
                    }
                    else if (detailStatus.Count > 1)
                    {
                        if (detailStatus.Any(a => a < ReceiptStatus.Arrival))
                        {
                            status2 = true;
                        }
                    }
                }
                else if (item.EXECUTE_RPSTEP_SC == ReceiptStep.Palletized)
                {
                    if (orderStatus < ReceiptStatus.PartPalletized)
                    {
                        status1 = true;
                    }
                    else if (detailStatus.Count > 1)
                    {
                        if (detailStatus.Any(a => a < ReceiptStatus.Palletized))
                        {
                            status2 = true;
                        }
                    }
                }
                else if (item.EXECUTE_RPSTEP_SC == ReceiptStep.Receiving)
                {
                    if (orderStatus < ReceiptStatus.PartReceived)
                    {
                        status1 = true;
                    }
                    else if (detailStatus.Count > 1)
                    {
                        if (detailStatus.Any(a => a < ReceiptStatus.Received))
                        {
                            status2 = true;
                        }
                    }
                }

                // status1 means the order has not reached this step, so the row is reset to New
                // with no dates. Otherwise the row is Processing if some line lags behind the
                // step, and Complete if none does.
                if (status1)
                {
                    item.PROCESS_STATUS = ProcessStatus.New;
                    item.EXECUTE_B_DATE = null;
                    item.EXECUTE_E_DATE = null;
                }
                else
                {
                    item.PROCESS_STATUS = status2 ? ProcessStatus.Processing : ProcessStatus.Complete;
                    // An existing begin date is kept; null or DateTime.MinValue counts as unset
                    // and gets the current time.
                    item.EXECUTE_B_DATE = (item.EXECUTE_B_DATE == null || item.EXECUTE_B_DATE == System.DateTime.MinValue) ? System.DateTime.Now : item.EXECUTE_B_DATE;
                    item.EXECUTE_E_DATE = status2 ? null : ((item.EXECUTE_E_DATE == null || item.EXECUTE_E_DATE == System.DateTime.MinValue) ? System.DateTime.Now : item.EXECUTE_E_DATE);
                }
            }
            var op = aipq.GetOrderProcess();
            // The operation-flow summary is recomputed from the rows just changed.
            op.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(Order.RECEIPT_ID, op.RECEIPT_OPERATION_FLOW, lst, "IN", true);
        }

        /// <summary>
        /// Maps the distinct open-line statuses to an order status. A single status is returned as
        /// is. Otherwise the latest step, by SEQ_NO, that is no longer New decides the result, and
        /// it is Part* unless every status equals that step's full status. Example: lines {Arrival,
        /// Palletized} with Palletized as the latest started step give PartPalletized.
        /// </summary>
        int RefreshStatus(List<int> detailStatus)
        {
            if (detailStatus.Count == 1)
            {
                return detailStatus.First();
            }
            int[] validStatus = new[] { ReceiptStep.Arrival, ReceiptStep.Palletized, ReceiptStep.Receiving };
            var lastProcess = aipq.GetAllProcess().Where(n => validStatus.Contains(n.EXECUTE_RPSTEP_SC)).OrderByDescending(n => n.SEQ_NO).FirstOrDefault(n => n.PROCESS_STATUS != CommonStatus.New);
            // If none of the three steps has started, the order is treated as New.
            if (lastProcess == null)
            {
                return ReceiptStatus.New;
            }
            if (lastProcess.EXECUTE_RPSTEP_SC == ReceiptStep.Arrival)
            {
                if (!detailStatus.Any(a => a != ReceiptStatus.Arrival))
                {
                    return ReceiptStatus.Arrival;
                }
                return ReceiptStatus.PartArrival;
            }
            if (lastProcess.EXECUTE_RPSTEP_SC == ReceiptStep.Palletized)
            {
                if (!detailStatus.Any(a => a != ReceiptStatus.Palletized))
                {
                    return ReceiptStatus.Palletized;
                }
                return ReceiptStatus.PartPalletized;
            }
            if (lastProcess.EXECUTE_RPSTEP_SC == ReceiptStep.Receiving)
            {
                if (!detailStatus.Any(a => a != ReceiptStatus.Received))
                {
                    return ReceiptStatus.Received;
                }
                return ReceiptStatus.PartReceived;
            }
            return ReceiptStatus.New;
        }

        /// <summary>
        /// True when every line of receiptId outside lineIds is already Closed, that is, when
        /// closing lineIds would leave nothing open. An empty list checks all lines.
        /// </summary>
        public bool IsAllClosed(string receiptId, List<decimal> lineIds)
        {
            return !Repo.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptId && !lineIds.Contains(n.LINE_ID) && n.RECEIPT_STATUS_SC != CommonStatus.Closed, false).Any();
        }
    }
}
