/*
 * Shared base for the quantity-kind calculators. Calc sets IsEnough, so read it only after Calc
 * returns.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.QtyKindLimit
{
    public abstract class QtyKindLimitBase:IQtyKindLimit
    {
        public bool IsEnough { get; protected set; }

        public abstract List<int> Calc(decimal[] qtys, decimal target);
    }
}
