/*
 * Undoes inventory-case state after picked rows are cancelled. Execute takes the case id from the
 * first row, and SetIsInnerCase chooses between two paths. On the whole-case path, a case without
 * inner cases is left untouched. Otherwise the batch must cover every picked row of the case, and
 * then CancelByCase runs. On the inner-case path, the batch must cover every picked row sharing
 * its PICK_UDF3, and the summed PICKED_QTY is then cancelled.
 */
using SCM.WMS7.DTO.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
    public class CustomizeCanCelPickProcess : ICustomizeCanCelPickProcess
    {
        private InvCaseProcess invCaseProcess;
        CrudRepositoryBase repo;
        private bool IsInnerCase;
        public CustomizeCanCelPickProcess(CrudRepositoryBase repo, InvCaseProcess invCaseProcess)
        {
            this.repo = repo;
            this.invCaseProcess = invCaseProcess;
        }

        public void SetIsInnerCase(bool isInnerCase)
        {
            IsInnerCase = isInnerCase;
        }

        public void Execute(List<shipping_pick_detail> data)
        {
            string caseId = data.First().CASE_ID;

            //整箱情况下 箱状态变更
            if (!IsInnerCase)
            {
                //不存在内包装的情况下返回
                if (!invCaseProcess.HasInnerCase(caseId))
                {
                    return;
                }
                // This query has no order filter, so picked rows of the case from any shipment
                // count toward the total.
                if (data.Count != repo.GetQueryableByQuery<shipping_pick_detail>(s => s.CASE_ID == caseId && s.PICKED_QTY > 0).Count())
                {
                    throw new BusinessException($"箱号:[{caseId}]非整箱");
                }
                invCaseProcess.CancelByCase(caseId);
                return;
            }
            
            string innerCaseId = data.First().PICK_UDF3;
            if (data.Count != repo.GetQueryableByQuery<shipping_pick_detail>(s => s.CASE_ID == caseId && s.PICK_UDF3 == innerCaseId && s.PICKED_QTY > 0).Count())
            {
                throw new BusinessException($"箱号:[{caseId}],内包装:[{innerCaseId}] 明细存在未选中的内包装");
            }
            // Picked quantities are summed, so rows of 4 and 6 cancel 10. Note that this path uses
            // Get, whereas the receipt path uses GetCase.
            decimal qty = data.Sum(s => s.PICKED_QTY.Value);
            invCaseProcess.Cancel(invCaseProcess.Get(innerCaseId), qty);
        }
    }
}
