/*
 * Tracks how much of each object has been taken within one transaction, so later availability
 * checks subtract the earlier takes. Keys use T's equality; for example, Reduce of 3 and then 2 on
 * one object makes GetAvailableQty with 10 return 5.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.TempUsed
{
    /// <summary>
    /// 一个组件实例相当于一次事物
    /// </summary>
    /// <typeparam name="T">使用对象</typeparam>
    public class ReduceUsedService<T> where T:class
    {
        
        //默认是T的hascode作为key
        private Dictionary<T, decimal> reduced;

        public ReduceUsedService()
        {
            this.reduced = new Dictionary<T, decimal>();
        }
        /// <summary>
        /// 剩余可使用的数量
        /// </summary>
        public decimal GetAvailableQty(T reduce,decimal totalQty)
        {
            if(this.reduced.ContainsKey(reduce))
            {
                totalQty -= this.reduced[reduce];
            }
            return totalQty;
        }
        public void Reduce(T reduce,decimal qty)
        {
            if(this.reduced.ContainsKey(reduce))
            {
                this.reduced[reduce] += qty;
                return;
            }
            this.reduced.Add(reduce, qty);
        }
    }
}
