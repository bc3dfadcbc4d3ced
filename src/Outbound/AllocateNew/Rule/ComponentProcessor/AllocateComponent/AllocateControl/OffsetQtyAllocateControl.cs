/*
 * Tolerance control, which the factory picks when the component has ALLOCATE_DIFF_QTY set.
 * Allocation is complete once the remaining quantity is within plus or minus that difference. An
 * allocation may also overshoot the remaining quantity, as long as the result stays inside the
 * tolerance. Init must run before the checks, because the tolerance is read from the component.
 */
using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateControl
{
    public class OffsetQtyAllocateControl : AllocateControlBase
    {
        private bool isIncludeAttritionQty;

        public override void Init(allocate_component component)
        {
            base.Init(component);
            // The flag is true only when the stop condition code equals that of Qty_and_Attrition.
            this.isIncludeAttritionQty = component.ALLOCATE_STOP_CONDITION == AllocateRuleAllocateStopCondition.Qty_and_Attrition.OrdinalCode();
        }
        public override bool IsCanAllocate(decimal alloateQty, decimal surplusQty)
        {
            // With a difference of 2 and 10 remaining, allocating 12 passes because |10-12| = 2.
            // Allocating 13 fails because |10-13| = 3.
            return surplusQty >= alloateQty || IsInOffsetQty(surplusQty - alloateQty);
        }
        public override bool IsCompleted(decimal surplusQty)
        {
            // With a difference of 2, a remaining quantity of 1 or of -2 counts as complete.
            return IsInOffsetQty(surplusQty);
        }

        private bool IsInOffsetQty(decimal surplusQty)
        {
            surplusQty = CalcSurplusQty(surplusQty);
            var offsetQty = CalcOffsetQty();
            return Math.Abs(surplusQty) <= offsetQty;
        }

        private decimal CalcSurplusQty(decimal surplusQty)
        {
            return surplusQty + GetAttritionQty();
        }
        private decimal GetAttritionQty()
        {
            return this.isIncludeAttritionQty ? 0 : 0;
        }

        private decimal CalcOffsetQty()
        {
            // A null difference reads as 0 and a negative one is clamped to 0. With 0, allocation
            // is complete only when exactly nothing remains.
            var offsetQty = this.Component.ALLOCATE_DIFF_QTY.GetValueOrDefault();
            if (offsetQty < 0)
            {
                offsetQty = 0;
            }
            return offsetQty;
        }
    }
}
