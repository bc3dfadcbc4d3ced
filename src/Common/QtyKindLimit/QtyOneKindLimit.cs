using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.QtyKindLimit
{
    /// <summary>
    /// Picks the single index whose quantity covers target, else the largest one.
    /// </summary>
    public class QtyOneKindLimit:QtyKindLimitBase
    {
        public override List<int> Calc(decimal[] qtys, decimal target)
        {
            IsEnough = false;
            // Empty input gives an empty list and leaves IsEnough false.
            if (qtys.Length == 0)
            {
                return new List<int>();
            }
            // Starting at 0 means non-positive quantities are never chosen; if all are, index 0 is
            // returned anyway.
            decimal max = 0;
            int maxIndex = 0;
            for (int i = 0; i < qtys.Length; i++)
            {
                // Strictly greater, so among equal largest values the first index wins. IsEnough
                // only becomes true here, so a target of zero or less is still not enough when no
                // quantity is positive.
                if (qtys[i] > max)
                {
                    max = qtys[i];
                    maxIndex = i;
                    // Stops at the first quantity that covers target, not the smallest covering
                    // one. For qtys {3, 8, 5} and target 4, it returns index 1 (8), not index 2
                    // (5).
                    if (max >= target)
                    {
                        IsEnough = true;
                        break;
                    }
                }
            }
            return new List<int>() { maxIndex };
        }
    }
}
