/*
 * Handles receiving for return receipts whose goods are tracked by a case code and, optionally, an
 * inner-case code. Init records both codes and narrows the SKU's candidate receipt lines to that
 * case, and, when lot attributes are given, to lines matching them. It also notes whether the
 * quantity must be derived from packing. GetProcessData fills in that quantity, lets the base
 * class build the history rows, stamps each row with the inner case and cancels the matching
 * inner-case records. Validate adds checks on case existence, picked-over stock and quantity
 * against packing.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.NextNumGen;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
    public partial class ReceivingGenerateDataOfReturnTypeProcess : ReceivingGenerateDataProcess
    {
        private CrudRepositoryBase repo;
        private InvCaseProcess invCaseProcess; 

        /// <summary>
        /// True when Init got no quantity; SetReceivedQty then derives it from packing and
        /// CheckCaseQty is skipped.
        /// </summary>
        private bool isCalcQty;
        private string caseId;
        /// <summary>
        /// A null or empty value means the whole case is being returned; otherwise only this inner
        /// pack is.
        /// </summary>
        private string innerCaseId;

        public ReceivingGenerateDataOfReturnTypeProcess(
            ReceivingProcessor processor, CacheReceiptRelatedData relatedData, IService.ISkuPackService packInfo,
            Common.Processor.Validation.Standard.Receipt.ReceiptExistsValidation validation, SerialNumberProcess serialNumberProcess,
             UnitOfWorkWrap<scmwmsContext> unitOfWork, CrudRepositoryBase repo, InvCaseProcess invCaseProcess) : 
            base(processor, relatedData, packInfo, validation, serialNumberProcess, unitOfWork)
        {
            this.repo = repo;
            this.invCaseProcess = invCaseProcess;
        }
        /// <summary>
        /// Filled by GetProcessData.
        /// </summary>
        public List<ReceiptDetailHistoryEditDTO> Data { get; private set; }
       
        /// <summary>
        /// The split-case and inner-pack flags are dropped, and a caller-given quantity is always
        /// passed on, so isCalcQty ends up false on this path.
        /// </summary>
        public override void Init(string receiptId, string skuId, string lpnId, bool isSplitCase, bool isGenInnerPack, decimal receivedQty)
        {
            this.Init(receiptId, skuId, null, lpnId, null, null, receivedQty);
        }
        
        public void Init(string receiptId, string skuId, LotAttributeEditDTO lot,  string lpnId, string caseId, string innerCaseId, decimal? receivedQty)
        {
            this.caseId = caseId;
            this.innerCaseId = innerCaseId;

            // Receipt lines in either of these statuses can never match the SKU predicate below.
            var invaildStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
            relatedData.Register(receiptId);

            List<decimal> lineIds = null;
            if (lot != null)
            {
                // Resolves the receipt/SKU lines whose lot attributes match the given lot, so the
                // predicate can be limited to those line ids.
                lineIds = repo.GetQueryableByQuery<SCM.WMS7.Model.Models.v_receipt_detail_list>(n => n.RECEIPT_ID == receiptId && n.SKU_ID == skuId, false)
                                                   .Where(CommonMethod.BuildConditionItems(lot, null, true),"")
                                                   .Select(n => n.LINE_ID).ToList();
            }

            // Candidate receipt lines must belong to the returned case and be neither cancelled
            // nor closed.
            var lambda = new DefaultLambdaExpression<receipt_detail>(n => n.CASE_ID == caseId && !invaildStatus.Contains(n.RECEIPT_STATUS_SC));
            if (lineIds != null)
            {
                lambda.Contains(nameof(receipt_detail.LINE_ID), lineIds);
            }
            relatedData.RegisterSku(skuId, lambda.GetExpression().Compile());

            // Example: a null quantity sets isCalcQty and hands 0 to the base Init; SetReceivedQty
            // later replaces it with the pack quantity.
            isCalcQty = !receivedQty.HasValue;
            base.Init(receiptId, skuId, lpnId, false, false, receivedQty ?? default(decimal));
        }
        public override List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            // Must run before the base builds rows so they carry the derived quantity rather than
            // 0.
            SetReceivedQty();
            Data = base.GetProcessData();
            SetInnerCase();
            // Runs after the rows exist, using the final receivedQty.
            CancelInvCase();

            return Data;
        }

        private void SetInnerCase()
        {
            foreach (var n in Data)
            {
                n.RDH_UDF3 = innerCaseId;
            }
        }

        private void CancelInvCase()
        {
            // Cases without inner packs have no inner records to cancel.
            if (!invCaseProcess.HasInnerCase(caseId))
            {
                return;
            }
            if (string.IsNullOrEmpty(innerCaseId))//按整箱
            {
                var inners = invCaseProcess.GetInners(caseId);
                foreach (var m in inners)
                {
                    invCaseProcess.Cancel(m);
                }
            }
            else
            {
                var inner = invCaseProcess.GetInner(innerCaseId);
                // Only the received quantity is cancelled against a single inner pack, while a
                // whole-case return cancels every inner in full.
                invCaseProcess.Cancel(inner, receivedQty);
            }
        }

        private void SetReceivedQty()
        {
            if (!isCalcQty)
            {
                return;
            }

            // Without inner packs the quantity stays at whatever the base received, which is 0 on
            // the derived path.
            if (invCaseProcess.HasInnerCase(caseId))
            {               
                if (string.IsNullOrEmpty(innerCaseId))//按整箱
                {                 
                    // Example: a case packed as 24 units makes the return 24.
                    receivedQty = invCaseProcess.GetCasePackQtyByCase(caseId);
                }
                else
                {                  
                    receivedQty = invCaseProcess.GetInnerCasePackQtyByCase(caseId);
                }
                // A pack quantity of 0 means packing is not set up, so the return is refused and
                // the error names the pack id.
                if (receivedQty == default(decimal))
                {
                    throw new BusinessException($"包装[{invCaseProcess.GetPackId(caseId)}]数量设置有误");
                }
            }
        }

        protected override void Validate()
        {
            base.Validate();

            CheckCaseExists();
            CheckInnerCaseExists();
            // Picked-over and quantity checks apply only to cases that have inner packs.
            if (invCaseProcess.HasInnerCase(caseId))
            {
                CheckCaseHasInvQty();
                CheckInnerCaseHasInvQty();
                CheckCaseQty();
            }
        }

        private void CheckCaseQty()
        {
            // A derived quantity comes from packing itself, so there is nothing to compare.
            if (isCalcQty)
            {
                return;
            }

            var value = default(decimal);
            if (string.IsNullOrEmpty(innerCaseId))//按整箱
            {
                value = invCaseProcess.GetCasePackQtyByCase(caseId);
                // Example: with a case pack of 24, returning 20 is rejected because a whole case
                // must match exactly.
                if (receivedQty != value)
                {
                    throw new BusinessException(string.Format(C.R("收货量[{0}]必须等于箱包装数量[{1}]"), receivedQty, value));
                }
            }
            else
            {
                value = invCaseProcess.GetInnerCasePackQtyByCase(caseId);
                // Example: with an inner pack of 6, returning 4 passes and 7 is rejected.
                if (receivedQty > value)
                {
                    throw new BusinessException(string.Format(C.R("收货量[{0}]不能大于内包装数量[{1}]"), receivedQty, value));
                }
            }
        }

        private void CheckCaseHasInvQty()
        {
            if (!string.IsNullOrEmpty(innerCaseId))//按内包装
            {
                return;
            }

            // Returning a whole case is allowed only once every inner pack of it has been picked
            // over, like the inner-pack check below.
            if (!invCaseProcess.GetInners(caseId).All(invCaseProcess.IsPickedOver))
            {
                throw new BusinessException(string.Format(C.R("箱码管理中箱号[{0}]还有库存不允许退货入库"), caseId));
            }
        }

        private void CheckInnerCaseHasInvQty()
        {
            if (string.IsNullOrEmpty(innerCaseId))//按整箱
            {
                return;
            }

            var inner = invCaseProcess.GetInner(innerCaseId);
            // Stock still held in the inner pack blocks its return.
            if (!invCaseProcess.IsPickedOver(inner))
            {
                throw new BusinessException(string.Format(C.R("箱码管理中内包装箱号[{0}]还有库存不允许退货入库"), innerCaseId));
            }
        }

        protected override void CheckReceiptType()
        {
            // Any receipt type code other than "02" is refused.
            if (relatedData.GetOrder().RECEIPT_TYPE_SC != "02")
            {
                throw new BusinessException(string.Format(C.R("入库单[{0}]类型必须是退料入库"), relatedData.OrderId));
            }
        }
        
        private void CheckCaseExists()
        {
            if (string.IsNullOrEmpty(caseId))
            {
                throw new BusinessException(string.Format(C.R("退货入库箱号不能为空"), relatedData.SkuId));
            }
            // A case code unknown to case management is rejected before any quantity work.
            if (invCaseProcess.Get(caseId) == null)
            {
                throw new BusinessException(string.Format(C.R("箱码管理中不存在箱号[{0}]"), caseId));
            }
        }

        private void CheckInnerCaseExists()
        {
            if (string.IsNullOrEmpty(innerCaseId))
            {
                return;
            }
            // Checked only when an inner case was given; an empty value means a whole-case return.
            if (invCaseProcess.GetInner(innerCaseId) == null)
            {
                throw new BusinessException(string.Format(C.R("箱码管理中不存在内包装箱号[{0}]"), innerCaseId));
            }
        }
    }
}
