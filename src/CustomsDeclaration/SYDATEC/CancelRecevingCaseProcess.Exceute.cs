/*
 * Undoes the inventory-case effects of cancelling a receipt, for one whole case or for one inner
 * case. Exceute reads the receipt id and case id from the first row and loads the receipt through
 * the shared relatedData cache. It then insists that the batch covers every received row of that
 * case or inner case before it hands state changes to InvCaseProcess. SetIsInnerCase chooses the
 * path before Exceute runs, and the flag defaults to false. RECEIPT_TYPE_SC then decides whether
 * the case is picked or cancelled.
 */
using SCM.WMS7.DTO.Common;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Mobie.Process;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
    public class CancelRecevingCaseProcess : IDataProcessor<receipt_detail_history>
    {
        protected CacheReceiptRelatedData relatedData;
        private receipt receipt;
        private InvCaseProcess invCaseProcess;
        private bool IsInnerCase;
        private CrudRepositoryBase repo;
        public CancelRecevingCaseProcess(InvCaseProcess caseProcess,
            CrudRepositoryBase repo,
            CacheReceiptRelatedData relatedData)
        {
            invCaseProcess = caseProcess;
            this.repo = repo;
            this.relatedData = relatedData;
        }

        public void SetIsInnerCase(bool isInnerCase)
        {
            IsInnerCase = isInnerCase;
        }


        /// <summary>
        /// 执行取消收货后续逻辑
        /// </summary>
        /// <param name="data"></param>
        public void Exceute(List<receipt_detail_history> data)
        {
            // The receipt id is registered before GetOrder reads the receipt. An empty list makes
            // First throw InvalidOperationException here.
            relatedData.Register(data.First().RECEIPT_ID);
            receipt = relatedData.GetOrder();
            string caseId = data.First().CASE_ID;

            bool isXhd = "02".Equals(receipt.RECEIPT_TYPE_SC);
            bool isThd = "03".Equals(receipt.RECEIPT_TYPE_SC);

            //整箱情况下 箱状态变更
            if (!IsInnerCase)
            {
                // Only counts are compared. For example, 3 selected rows against 4 stored rows of
                // this receipt and case with RECEIVED_QTY above zero throws.
                if (data.Count != repo.GetQueryableByQuery<receipt_detail_history>(s => s.RECEIPT_ID == receipt.RECEIPT_ID
                && s.CASE_ID == caseId
                && s.RECEIVED_QTY > 0).Count())
                {
                    throw new BusinessException($"箱号:[{caseId}]非整箱");
                }
                //更新箱子状态
                invCaseProcess.FailureByCase(caseId);
                // A case without inner cases stops after FailureByCase. Receipt types other than
                // "02" and "03" also do nothing beyond that call.
                if (!invCaseProcess.HasInnerCase(caseId))
                {
                    return;
                }

                //取消收货后，装箱的整箱出库预分配，
                //1. inv_case重新扣库存和占用量
                if (isXhd)
                {
                    invCaseProcess.PickByCase(caseId);
                }
                else if (isThd)//取消收货后，装箱的整箱调整预分配,只需要扣减库存量
                {
                    invCaseProcess.CancelByCase(caseId);
                }
                
                return;
            }


            // The inner case id is taken from RDH_UDF3 on the first row, and all rows are assumed
            // to share it.
            string innerCaseId = data.First().RDH_UDF3;
            if (data.Count != repo.GetQueryableByQuery<receipt_detail_history>(s => s.RECEIPT_ID == receipt.RECEIPT_ID
                &&s.CASE_ID == caseId 
                && s.RDH_UDF3==innerCaseId
                && s.RECEIVED_QTY > 0).Count())
            {
                throw new BusinessException($"箱号:[{caseId}],内包装:[{innerCaseId}] 明细存在未选中的内包装");
            }

            //更新箱子状态
            invCaseProcess.FailureByInnerCase(innerCaseId);
            if (isXhd)
            {

                //inv_case重新扣库存和占用量
                decimal qty = data.Sum(s => s.RECEIVED_QTY.Value);
                invCaseProcess.Pick(innerCaseId, qty);
            }
            else if (isThd)
            {
                // The case is looked up with GetCase and cancelled as a whole, without a quantity.
                invCaseProcess.Cancel(invCaseProcess.GetCase(innerCaseId));
            }
        }
    }
}
