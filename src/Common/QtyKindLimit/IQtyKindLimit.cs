/*
 * Calc takes an array of decimal quantities and a decimal target and returns a list of ints;
 * IsEnough is read-only.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.QtyKindLimit
{
    /// <summary>
    /// 种类数量限制接口解答
    /// </summary>
    public interface IQtyKindLimit
    {
        bool IsEnough { get; }

        List<int> Calc(decimal[] qtys, decimal target);
    }
}
