/*
 * Orders decimal values by how close each lies to the quantity stored by Init, so values nearer
 * that quantity sort first.
 */
using System;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Inv.SortStrategy
{
    public class ClosestQtyComparable : IValueComparable
    {
        public decimal Qty { get; private set; }
        /// <summary>
        /// 初始化保存的数量，用于比较的标准
        /// </summary>
        /// <param name="qty"></param>
        public void Init(decimal qty)
        {
            this.Qty = qty;
        }

        public int Compare<T>(T x, T y)
        {
            // If either argument is not a decimal type, the pair compares as equal.
            if(!x.GetType().IsDecimal() 
                || !y.GetType().IsDecimal())
            {
                return 0;
            }
            // Example: with Qty 10, x 8 and y 13 differ by 2 and 3, so x sorts before y.
            var subtractX = Math.Abs(this.Qty - Convert.ToDecimal(x));
            var subtractY = Math.Abs(this.Qty - Convert.ToDecimal(y));
            //当前X的差额 小于 另一个的差额，则说明需要优先使用
            return subtractX.CompareTo(subtractY);
        }
    }
}
