/*
 * Checks and prepares receipt details for receiving in-transit goods by LPN or case, optionally
 * down to one inner pack. Init must run first. It stores the receipt, case and inner-case ids,
 * registers a detail filter on relatedData and seeds receivedQty. GetProcessData turns a zero
 * quantity into the total outstanding quantity before deferring to the base class. The Validate
 * override reads the registered details and runs checks that throw BusinessException. When an
 * inner case is given, it also records the inner pack size in InnerPackQty.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Entities;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Processor.Validation.Standard.Receipt;
using SCM.WMS7.Service.Common.Processor.Validation.Standard.TallySheet;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.NextNumGen;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
    public class ReceivingGenerateDataOfIntransitProcess : ReceivingGenerateDataProcess
    {
        private CrudRepositoryBase repo;
        public ReceivingGenerateDataOfIntransitProcess(ReceivingProcessor processor, CacheReceiptRelatedData relatedData, ISkuPackService packInfo, ReceiptExistsValidation validation, SerialNumberProcess serialNumberProcess, UnitOfWorkWrap<scmwmsContext> unitOfWork, CrudRepositoryBase repo)
            : base(processor, relatedData, packInfo, validation, serialNumberProcess, unitOfWork)
        {
            this.repo = repo;
        }

        /// <summary>
        /// Set only by CheckReceivedQty, so it stays 0 unless an inner case id was given and that
        /// check passed.
        /// </summary>
        public decimal InnerPackQty { get; private set; }
        public decimal ReceivedQty => receivedQty;

        private string receiptId;
        private string caseId;
        private string innerCaseId;
        private List<receipt_detail> details;

        public void Init(string receiptId, string lpnId, string caseId, string innerCaseId, decimal? receivedQty = null)
        {
            this.receiptId = receiptId;
            this.caseId = caseId;
            this.innerCaseId = innerCaseId;
            var status = new List<int>() { ReceiptStatus.New };
            // With an inner case id, PartReceived details also match, so a line already partly
            // received can be received again; otherwise only New lines qualify.
            if (!string.IsNullOrWhiteSpace(innerCaseId))
            {
                status.Add(ReceiptStatus.PartReceived);
            }
            var expression = new DefaultLambdaExpression<receipt_detail>(x => status.Contains(x.RECEIPT_STATUS_SC));
            // A non-blank lpnId takes priority, and caseId is then left out of the filter
            // entirely.
            if (!string.IsNullOrWhiteSpace(lpnId))
            {
                expression.Append(x => x.LPN_ID == lpnId);
            }
            else
            {
                expression.Append(x => x.CASE_ID == caseId);
            }
            relatedData.Register(receiptId, expression.GetExpression());
            // A null quantity becomes 0, which GetProcessData reads as "receive everything still
            // outstanding".
            this.receivedQty = receivedQty ?? 0;
        }

        public override List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            if(receivedQty == 0)
            {
                // Example: lines expecting 10 and 6 with 4 and 0 received give (10-4)+(6-0)=12. A
                // line where either quantity is null yields a null difference, and Sum skips it.
                receivedQty = relatedData.GetDetails().Sum(n => n.EXPECTED_QTY - n.RECEIVED_QTY) ?? 0;
            }
            return base.GetProcessData();
        }
        protected override void Validate()
        {
            details = relatedData.GetDetails();
            // This check runs before the inner-case checks, so details.First() in CheckReceivedQty
            // always has an element.
            CheckDetailExist();
            CheckIsSyncLpnDetail();
            if (!string.IsNullOrWhiteSpace(innerCaseId))
            {
                CheckIsMatchInnerCaseId();
                CheckInnerCaseIsReceived();
                CheckReceivedQty();
            }
        }

        private void CheckDetailExist()
        {
            if (!details.Any())
            {
                throw new BusinessException(C.R("入库明细不存在或已操作过收货"));
            }
        }

        private void CheckIsSyncLpnDetail()
        {
            // At least one receipt_udf row for this receipt must have R_UDF5 equal to "Y".
            if (!repo.GetQueryableByQuery<receipt_udf>(x => x.RECEIPT_ID == receiptId && x.R_UDF5 == "Y").Any())
            {
                throw new BusinessException(C.R("箱码还没同步过来，不能收货"));
            }
        }

        private void CheckIsWholeCase()
        {
            var packIds = details.Select(x => x.PACK_ID).Distinct().ToList();
            // Maps each pack id to its level "3" quantity. ToDictionary throws if one pack id has
            // several such rows.
            var dict = repo.GetQueryableByQuery<pack_detail>(x => packIds.Contains(x.PACK_ID) && x.PACK_LEVEL == "3" && x.PACK_QTY > 0)
                .Select(x => new { x.PACK_ID, x.PACK_QTY }).ToList().ToDictionary(x => x.PACK_ID, x => x.PACK_QTY);
            foreach (var item in details.GroupBy(x => x.CASE_ID))
            {
                // Only the first line's pack id in each case group is looked up. Example: a
                // level-3 quantity of 24 requires that case's expected quantities to total exactly
                // 24.
                var packId = item.First().PACK_ID;
                if (!dict.ContainsKey(packId))
                {
                    throw new BusinessException(C.R("包装" + packId + "没有维护箱包装数量"));
                }
                var caseQty = dict[packId];
                var expectedQty = item.Sum(x => x.EXPECTED_QTY);
                if (expectedQty != caseQty)
                {
                    throw new BusinessException(C.R("货品不是整箱包装"));
                }
            }
        }

        private void CheckReceivedQty()
        {
            var packId = details.First().PACK_ID;
            // Only the first detail's pack is consulted, using its level "2" quantity. Example:
            // with an inner pack of 12, a receivedQty of 12 passes and 13 throws.
            var innerPackQty = repo.Get<pack_detail>(x => x.PACK_ID == packId && x.PACK_LEVEL == "2" && x.PACK_QTY > 0)?.PACK_QTY;
            if (innerPackQty == null || innerPackQty < 0)
            {
                throw new BusinessException(C.R("包装" + packId + "没有维护内包装数量"));
            }
            if (receivedQty > innerPackQty)
            {
                throw new BusinessException(C.R("收货数量不能大于内包装数量"));
            }
            InnerPackQty = innerPackQty.Value;
        }

        private void CheckIsMatchInnerCaseId()
        {
            // The inner case id must exist in lpn_detail with LPN_DUDF1 equal to the outer caseId
            // given to Init.
            if (!repo.GetQueryableByQuery<lpn_detail>(x => x.CASE_ID == innerCaseId && x.LPN_DUDF1 == caseId).Any())
            {
                throw new BusinessException(C.R("内包装号和箱号不匹配"));
            }
        }

        private void CheckInnerCaseIsReceived()
        {
            // A history row for this receipt whose RDH_UDF3 holds the inner case id marks that
            // inner pack as already received, so receiving it again is refused.
            if (repo.GetQueryableByQuery<receipt_detail_history>(x => x.RECEIPT_ID == receiptId && x.RDH_UDF3 == innerCaseId).Any())
            {
                throw new BusinessException(C.R("该内包装号已收过货"));
            }
        }
    }
}
