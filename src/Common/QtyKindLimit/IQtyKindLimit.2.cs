/*
 * Calc maps candidate quantities and a target to an integer list, and IsEnough is a get-only flag.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.QtyKindLimit
{
    public interface IQtyKindLimit
    {
        bool IsEnough
        {
            get;
        }
        /// <summary>
        /// 计算
        /// 备注：用数量经验，通常不需要计算，提前退出
        /// </summary>
        List<int> Calc(decimal[] qtys, decimal target);
    }
}
