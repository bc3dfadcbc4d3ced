/*
 * Picks at most two indexes from a quantity array to reach a target. It asks the wrapped
 * calculator first and keeps that answer if it is enough, or if there are fewer than two
 * quantities. Otherwise it takes the first pair in index order whose sum reaches the target.
 * Failing that, it takes the pair with the largest sum.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.QtyKindLimit
{
    public class QtyTwoKindLimit : QtyKindLimitBase
    {
        private readonly IQtyKindLimit prev;

        public QtyTwoKindLimit(IQtyKindLimit prev)
        {
            this.prev = prev;
        }

        public override List<int> Calc(decimal[] qtys, decimal target)
        {
            IsEnough = false;
            var r = prev.Calc(qtys, target);
            if (prev.IsEnough || qtys.Length < 2)
            {
                IsEnough = prev.IsEnough;
                return r;
            }

            // Enough leaves IsEnough false and returns an empty list when no pair reaches the
            // target, and NotEnough then replaces that list.
            r = Enough(qtys, target);
            if (!IsEnough)
            {
                r = NotEnough(qtys);
            }
            return r;
        }

        private List<int> Enough(decimal[] qtys, decimal target)
        {
            int length = qtys.Length;
            int length2 = length - 1;
            int index1 = 0;
            int index2 = 0;
            for (int k = 0; k < length2; k++)
            {
                // Example: qtys {3,5,4}, target 8. The single-kind pass fails (5 < 8). At k=0 the
                // partner must be at least 5, and l=1 gives 5, so the result is {0,1}.
                decimal temp = target - qtys[k];
                for (int l = k + 1; l < length; l++)
                {
                    var m = qtys[l];
                    if (m >= temp)
                    {
                        index1 = k;
                        index2 = l;
                        IsEnough = true;
                        break;
                    }
                }
                if (IsEnough)
                {
                    return new List<int>() { index1, index2 };
                }
            }
            return new List<int>();
        }
        private List<int> NotEnough(decimal[] qtys)
        {
            int length = qtys.Length;
            int length2 = length - 1;
            // Max starts at zero, so if no pair sums above zero, the indexes stay {0,0}.
            decimal max = 0;
            int index1 = 0;
            int index2 = 0;
            for (int k = 0; k < length2; k++)
            {
                decimal temp = qtys[k];
                for (int l = k + 1; l < length; l++)
                {
                    var m = temp + qtys[l];
                    if (m > max)
                    {
                        max = m;
                        index1 = k;
                        index2 = l;
                    }
                }
            }
            return new List<int>() { index1, index2 };
        }
    }
}
