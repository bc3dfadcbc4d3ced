/*
 * Sizes each equipment's share of grouped tasks as the rule line's maximum order quantity less its
 * processing tasks, then asks the task assign mode for that many. Equipment is served in list
 * order, optionally with busy equipment moved ahead, so earlier entries draw from the shared task
 * pool first.
 */
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Workbench.Assign.Strategy
{
    public class EquMaxTaskCountStrategy : StrategyBase
    {
        /// <summary>
        /// Set through SetIsPriorityAssignHasProcessingEqus; false leaves the incoming order as is.
        /// </summary>
        bool isPriorityAssignHasProcessingEqus;
        public override List<AssignWorkbenchResult> Calculator(List<equipment_management> equs)
        {
            var results = new List<AssignWorkbenchResult>();

            equs = Sorts(equs);
            foreach (var equ in equs)
            {
                var qty = Convert.ToInt32(ruleDetail.MAXIMUM_ORDER_QUANTITY);
               
                if (taskDataProvider != null)
                {
                    // E.g. a maximum of 10 with 3 processing tasks asks for 7; a result appears
                    // only when the room stays above zero.
                    qty -= taskDataProvider.GetEquipmentProcessingTaskDatas(equ).Count;
                }
                if (qty > 0)
                {
                    results.Add(new AssignWorkbenchResult()
                    {
                        Workbench = equ.EQUIPMENT_CODE,
                        GroupTasks = taskAssignMode.GetEquipmentTasks(equ, qty),
                    });
                }

            }

            return results;
        }


        private List<equipment_management> Sorts(List<equipment_management> equs)
        {
            if(!isPriorityAssignHasProcessingEqus)
            {
                return equs;
            }

            var emptyProcessingEqus = equs.Where(e=> taskDataProvider.GetEquipmentProcessingTaskDatas(e).Count==0).ToList();
            // Reorders the caller's list in place; both parts keep their original relative order.
            equs.RemoveAll(n => emptyProcessingEqus.Contains(n));
            equs.AddRange(emptyProcessingEqus);
            return equs;

        }

        public void SetIsPriorityAssignHasProcessingEqus(bool isPriorityAssignHasProcessingEqus)
        {
            this.isPriorityAssignHasProcessingEqus = isPriorityAssignHasProcessingEqus;
        }


    }
}
