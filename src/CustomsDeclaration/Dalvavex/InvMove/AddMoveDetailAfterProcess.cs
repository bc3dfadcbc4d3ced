/*
 * Adds the quantities of newly added move details to the actual moved quantity of the matching
 * move plan lines. Init stores the move id, and Exceute then reads that move's plan lines and
 * groups the details by SKU. The updated plans are changed in memory only, because no save is made
 * here.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.InvMove;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex.InvMove
{
    public class AddMoveDetailAfterProcess : IDataProcessor<inv_move_detail>
    {
        private string _moveId;
        private MovePlanProcess _movePlanProcess;

        public AddMoveDetailAfterProcess(MovePlanProcess movePlanProcess)
        {
            _movePlanProcess = movePlanProcess;
        }

        public void Init(string moveId)
        {
            _moveId = moveId;
        }

        public void Exceute(System.Collections.Generic.List<inv_move_detail> details)
        {
            var plans = _movePlanProcess.GetInvMovePlanDetailsById(_moveId);
            //更新计划执行数量
            var groups = details.GroupBy(x=>x.SKU_ID);
            foreach (var group in groups)
            {
                var plan = plans.FirstOrDefault(x=>x.SKU_ID==group.Key);
                // Each SKU group is added to its plan line once. For example, a plan at 5 with
                // detail lines of 3 and 4 ends at 12.
                plan.ACTUAL_MOVE_QTY = plan.ACTUAL_MOVE_QTY + group.Sum(x=>x.MOVE_QTY);
            }

        }

    }
}
