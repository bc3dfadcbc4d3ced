/*
 * Receives a carton quantity against receipt appointment details, then starts receiving on the
 * container. Init binds containerService to the LPN and builds the appointment search from the
 * carton, SKU and produce date. Exceute first runs AppointmentReceiving: it loads the matching
 * details, checks that they exist, that they belong to one receipt, that this receipt is the given
 * one, and that they leave enough room for the quantity. It then spreads the quantity over the
 * details in list order. Exceute then begins container receiving if an order is bound to the LPN.
 * Expected and received quantities are held as text in APPOINTMENT_UDF6 and APPOINTMENT_UDF9.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Constmember;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    /// <summary>
    /// 预处理器-收货预约更新
    /// </summary>
    public class ReceivingTransferPreReceivingProcess : ICommandProcessor
    {
        private CrudRepositoryBase repo;
        private CustomizedContainerService containerService;

        private QueryModel search;
        private string receiptId;
        private decimal receivingQty;
        /// <summary>
        /// Used only in the error messages of the checks.
        /// </summary>
        private object cartonNo;

        public ReceivingTransferPreReceivingProcess(CrudRepositoryBase repo, CustomizedContainerService containerService)
        {
            this.repo = repo;
            this.containerService = containerService;
        }

        public void Init(string receiptId, string skuId, string cartonNo, decimal receivingQty, LotAttributeEditDTO lot, string lpnId)
        {
            // ContainerReceving later relies on the Order this binding yields.
            containerService.Init(lpnId);
            this.receiptId = receiptId;
            this.cartonNo = cartonNo;
            this.receivingQty = receivingQty;
            // receiptId and asnNo are passed as null, so the search filters only on carton, SKU
            // and produce date; the receipt is compared with the results later in
            // CheckReceiptIdMatch.
            this.search = BuildAppointmentConditions(null, null, cartonNo, skuId, lot?.PRODUCE_DATE);
        }

        /// <summary>
        /// Adds one condition for each non-empty argument on the detail's text fields: carton on
        /// APPOINTMENT_UDF2, receipt on RECEIPT_ID, SKU on APPOINTMENT_UDF4, ASN on
        /// APPOINTMENT_UDF8 and produce date on APPOINTMENT_UDF10. If every argument is empty, the
        /// model has no items.
        /// </summary>
        private QueryModel BuildAppointmentConditions(string receiptId, string asnNo, string cartonNo, string skuId, DateTime? produceDate)
        {
            QueryModel search = new QueryModel();
            if (!string.IsNullOrEmpty(cartonNo))
            {
                search.Items.Add(new ConditionItem
                {
                    Field = "APPOINTMENT_UDF2",
                    Value = cartonNo,
                });
            }

            if (!string.IsNullOrEmpty(receiptId))
            {
                search.Items.Add(new ConditionItem
                {
                    Field = "RECEIPT_ID",
                    Value = receiptId,
                });
            }

            if (!string.IsNullOrEmpty(skuId))
            {
                search.Items.Add(new ConditionItem
                {
                    Field = "APPOINTMENT_UDF4",
                    Value = skuId,
                });
            }

            if (!string.IsNullOrEmpty(asnNo))
            {
                search.Items.Add(new ConditionItem
                {
                    Field = "APPOINTMENT_UDF8",
                    Value = asnNo,
                });
            }

            if (produceDate != null)
            {
                // The date is matched as text produced by ToDate with a '-' separator, so the
                // condition only hits details whose APPOINTMENT_UDF10 was stored in that same
                // form.
                search.Items.Add(new ConditionItem
                {
                    Field = "APPOINTMENT_UDF10",
                    Value = ((DateTime)produceDate).ToDate("-"),
                });
            }

            return search;
        }

        public List<receipt_appointment_detail> GetAppointmentDetails(string cartonNo, string receiptId = null, string asnNo = null, string skuId = null, DateTime? produceDate = null)
        {
            QueryModel search = BuildAppointmentConditions(receiptId, asnNo, cartonNo, skuId, produceDate);
            // This happens when every filter argument is null or empty.
            if (search.Items.Count == 0)
                throw new ArgumentException("查询参数不能为空");
            return repo.GetQueryableByQuery<receipt_appointment_detail>().Where(search).ToList();
        }

        /// <summary>
        /// Empty or unparsable APPOINTMENT_UDF6 text counts as an expected quantity of 0.
        /// </summary>
        public decimal GetExpectQty(receipt_appointment_detail d)
        {
            if (string.IsNullOrEmpty(d.APPOINTMENT_UDF6))
                return 0;
            return decimal.TryParse(d.APPOINTMENT_UDF6, out var result) ? result : default;
        }

        /// <summary>
        /// Empty or unparsable APPOINTMENT_UDF9 text counts as a received quantity of 0.
        /// </summary>
        public decimal GetReceivedQty(receipt_appointment_detail d)
        {
            if (string.IsNullOrEmpty(d.APPOINTMENT_UDF9))
                return 0;
            return decimal.TryParse(d.APPOINTMENT_UDF9, out var result) ? result : default;
        }

        public void Exceute()
        {
            // Appointment checks run first, so a BusinessException from them stops the call before
            // container receiving begins.
            AppointmentReceiving();
            ContainerReceving();
        }

        //收货预约
        private void AppointmentReceiving()
        {
            List<receipt_appointment_detail> appointmentDetails = repo.GetQueryableByQuery<receipt_appointment_detail>().Where(search).ToList();

            // The checks must run in this order: CheckReceiptIdMatch calls First(), which needs
            // the non-empty list that this check guarantees.
            CheckHasAppointment(appointmentDetails);

            CheckReceiptIdUnique(appointmentDetails);

            CheckReceiptIdMatch(appointmentDetails);

            // After this check, the remaining room across all details covers receivingQty, so the
            // loop below can place the whole quantity.
            CheckReceivingQtyEnough(appointmentDetails);


            // Example: receivingQty 10 and details with room 4, 5 and 8. The first gets 4, leaving
            // 6; the second gets 5, leaving 1; the third gets 1, leaving 0, and the loop returns.
            decimal qty = receivingQty;
            foreach (receipt_appointment_detail d in appointmentDetails)
            {
                decimal receivedQty = GetReceivedQty(d);
                decimal expectQty = GetExpectQty(d);
                decimal curQty = expectQty - receivedQty;
                // A fully received detail takes nothing and is skipped.
                if (curQty == 0)
                    continue;

                decimal deductedQty = Math.Min(curQty, qty);
                UpdateAppointmentReceivedQty(d, receivedQty, deductedQty);

                //计算剩余数量
                qty = qty - deductedQty;
                // Details after the point where the quantity runs out stay untouched.
                if (qty == 0)
                    return;
            }
        }

        private void CheckHasAppointment(List<receipt_appointment_detail> appointmentDetails)
        {
            if (appointmentDetails.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("入库单[{0}]箱码[{1}]没有符号条件的预约信息"), receiptId, cartonNo));
            }
        }

        private void CheckReceiptIdUnique(List<receipt_appointment_detail> appointmentDetails)
        {
            if (appointmentDetails.Select(n => n.RECEIPT_ID).Distinct().Count() > 1)
            {
                throw new BusinessException(string.Format(C.R("箱码[{0}]对应多个入库单"), cartonNo));
            }
        }

        private void CheckReceiptIdMatch(List<receipt_appointment_detail> appointmentDetails)
        {
            // CheckReceiptIdUnique has already ensured that the list holds a single receipt, so
            // the first row stands for all of them.
            if (appointmentDetails.First().RECEIPT_ID != receiptId)
            {
                throw new BusinessException(string.Format(C.R("箱码[{0}]入库单[{1}]不匹配[{2}]"), cartonNo, appointmentDetails.First().RECEIPT_ID, receiptId));
            }
        }

        /// <summary>
        /// 实际收货量不能超过预约量
        /// </summary>
        private void CheckReceivingQtyEnough(List<receipt_appointment_detail> appointmentDetails)
        {
            // Remaining room equals total expected minus total received; expected 6+5+8 with
            // received 2+0+0 gives 17, so a receivingQty of 10 passes and 18 throws.
            decimal expectQty = appointmentDetails.Sum(n => GetExpectQty(n)) - appointmentDetails.Sum(n => GetReceivedQty(n));
            if (expectQty < receivingQty)
            {
                throw new BusinessException(string.Format(C.R("入库单[{0}]箱码[{1}]收货量[{2}]超过可收货量[{3}]"), receiptId, cartonNo, receivingQty, expectQty));
            }
        }

        /// <summary>
        /// The receivingQty parameter hides the field and holds only the portion deducted for this
        /// detail; the new total is written back to APPOINTMENT_UDF9 as text.
        /// </summary>
        private void UpdateAppointmentReceivedQty(receipt_appointment_detail d, decimal receivedQty, decimal receivingQty)
        {
            d.APPOINTMENT_UDF9 = (receivedQty + receivingQty).ToString();
        }

        private void ContainerReceving()
        {
            // If no order is bound to the LPN given to Init, container receiving is skipped.
            if (containerService.Order is null)
                return;

            containerService.BeginReceving();
        }

    }
}
