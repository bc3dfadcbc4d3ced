/*
 * Generates qc_detail rows for one receipt's lines, plugging receipt-line data into the shared QC
 * base process for the pre-QC flow and step. Callers may hand in specific receipt_detail rows with
 * SetProcessData. LoadProcessData then narrows those rows by whether QC has already been generated
 * for them, or loads the receipt's lines itself when none were supplied, and it also caches the
 * receipt's lot rows by line. GetProcessDetailData, the attach and detach overrides and
 * GenrateDetails all read that loaded list, so LoadProcessData has to run first or they meet a
 * null list. Each generated row takes its quantities from the line and from a QC rule when one
 * matches.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Dapper;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Repository.Common;
using SCM.WMS7.Repository.Common.RepoUtility;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DataStroage;

namespace SCM.WMS7.Service.Inbound.Qc
{
    using AutoMapper = SCM.WMS7.DTO.AutoMapper;
    public class PreQcProcessService : QcBaseProcessService, IPreQcProcessProvider
    {

        private List<receipt_detail> receiptDetails;

        /// <summary>
        /// Receipt lot rows keyed by receipt line. They are loaded only while the field is null, so
        /// later loads reuse the first set, and duplicate LINE_IDs would make ToDictionary throw.
        /// </summary>
        private Dictionary<decimal, receipt_detail_lot> receiptDetailLots;

        public PreQcProcessService(IWmsWorkContext unity) : base(unity)
        {
        }

        public override string Flow => QcFlow.PreQc;

        protected override int Step => ReceiptStep.PreQc;

        public void SetProcessData(receipt_detail receiptDetail)
        {
            SetProcessData(new List<receipt_detail> { receiptDetail });
        }

        public void SetProcessData(List<receipt_detail> receiptDetails)
        {
            this.receiptDetails = receiptDetails;
        }

        public override void LoadProcessData()
        {

            // Forward runs take lines whose IS_GENERATE_QC is anything but "Y", null included;
            // reverse runs take only lines marked "Y".
            Expression<System.Func<receipt_detail, bool>> exp = null;
            if (IsForward)
                exp = n => n.IS_GENERATE_QC != "Y";
            else
                exp = n => n.IS_GENERATE_QC == "Y";

            // Supplied lines are filtered in memory with the compiled expression and are not
            // restricted to ReceiptId; without supplied lines, the filter runs inside the
            // receipt's database query.
            if (receiptDetails == null)
                receiptDetails = Repo.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == ReceiptId, false).Where(exp).ToList();
            else
                receiptDetails = receiptDetails.Where(exp.Compile()).ToList();

            if (receiptDetailLots == null)
                receiptDetailLots = Repo.GetByQuery<receipt_detail_lot>(x => x.RECEIPT_ID == ReceiptId).ToDictionary(x => x.LINE_ID, x => x);

        }

        protected override List<qc_detail> GetProcessDetailData()
        {
            // Finds QC rows already made for the loaded lines through RECEIPT_LINE_ID, which
            // GenrateDetails fills with the receipt line's LINE_ID.
            var lineIds = receiptDetails.Select(n => n.LINE_ID).ToList();
            return Repo.GetByQuery<qc_detail>(n => n.RECEIPT_ID == ReceiptId && lineIds.Contains(n.RECEIPT_LINE_ID.Value));
        }

        protected override void AttachReceiptDetailInfos()
        {
            // Marks the loaded lines with the flag the forward filter skips and the reverse filter
            // requires; DetachReceiptDetailInfos resets it to "N". Only the in-memory objects
            // change here.
            foreach (var detail in receiptDetails)
                detail.IS_GENERATE_QC = "Y";
        }
        protected override void DetachReceiptDetailInfos()
        {
            foreach (var detail in receiptDetails)
                detail.IS_GENERATE_QC = "N";
        }

        protected override List<qc_detail> GenrateDetails()
        {
            var details = new List<qc_detail>();
            // Numbering continues after the QC order's highest existing line: with a maximum of 5,
            // three receipt lines get 6, 7 and 8.
            decimal lineId = base.GetMaxLineId() + 1;

            foreach (var receiptDetail in receiptDetails)
            {
                var detail = new qc_detail
                {
                    WH_ID = Order.WH_ID,
                    QC_ID = Order.QC_ID,
                    LINE_ID = lineId++,
                    QC_STATUS_SC = QcStatus.New,
                    RECEIPT_ID = receiptDetail.RECEIPT_ID,
                    RECEIPT_LINE_ID = receiptDetail.LINE_ID,
                    OWNER_ID = receiptDetail.OWNER_ID,
                    SKU_ID = receiptDetail.SKU_ID,
                    SKU_NAME = receiptDetail.SKU_NAME,
                    PACK_ID = receiptDetail.PACK_ID,
                    UOM_ID = receiptDetail.UOM_ID,
                    EA_UOM_ID = receiptDetail.EA_UOM_ID,
                    PACK_QTY = receiptDetail.PACK_QTY,
                    EXPECTED_QTY = receiptDetail.EXPECTED_QTY,
                    QC_QTY = 0,
                    QC_SKIP_QTY = receiptDetail.EXPECTED_QTY,
                    QCD_SKIP_QTY = 0,
                    QCD_QTY = 0,
                    GOOD_QTY = 0,
                    DAMAGE_QTY = 0,
                    HOLD_QTY = 0,
                    QC_RESULT_SC = "",
                    LOC = receiptDetail.LOC,
                    LPN_ID = receiptDetail.LPN_ID,
                    CASE_ID = receiptDetail.CASE_ID,
                    RECEIPT_DATE = receiptDetail.RECEIPT_DATE,
                    VENDOR_ID = receiptDetail.VENDOR_ID,
                    VOLUME = receiptDetail.VOLUME,
                    GROSS_WGT = receiptDetail.GROSS_WGT,
                    NET_WGT = receiptDetail.NET_WGT,
                    UNIT_PRICE = receiptDetail.UNIT_PRICE
                };

                // Lot values are copied only for lines that have a lot row, with LotAttributeDTO's
                // property names passed to Extend.
                if (receiptDetailLots != null && receiptDetailLots.ContainsKey(receiptDetail.LINE_ID))
                {
                    AutoMapper.Extend(detail, receiptDetailLots[receiptDetail.LINE_ID], null, false, null, typeof(LotAttributeDTO).GetProperties().Select(n => n.Name).ToArray());
                }

                // A matching rule is recorded on the row and CalcQCQty sets the quantities. With
                // no rule, the whole expected quantity is inspected: for example, 10 expected
                // gives QC_QTY 10 and QC_SKIP_QTY 0.
                var ruleDetail = GetCalcQCQtyRuleDetail(detail);
                if (ruleDetail != null)
                {
                    detail.QC_RULE_ID = ruleDetail.QC_RULE_ID;
                    detail.QC_RULE_LINE_ID = ruleDetail.LINE_ID;
                    CalcQCQty(ruleDetail, detail);
                }
                else
                {
                    detail.QC_QTY = receiptDetail.EXPECTED_QTY;
                    detail.QC_SKIP_QTY = 0;
                }

                //转换NULL值
                CommonMethod.ConvertNULL(detail, true);
                //自动填充创建、修改基础信息
                baseService.AutoFillModelData(detail);
                details.Add(detail);
            }
            return details;
        }
    }
}
