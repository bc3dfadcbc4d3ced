/*
 * The whole detail list forms one group, and items are split by location through the base
 * GroupItems.
 */
using SCM.Contract.WMS7;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.InvCount.RandomDimension;
using Quantum.Framework;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.InvCount.Random.RandomDimension
{
    /// <summary>
    /// 仓库维度
    /// </summary>
    public class RandomDimensionWarehouse : RandomDimensionBase
    {
        public RandomDimensionWarehouse(IWmsWorkContext unity) : base(unity) { }

        public override List<List<inv_count_detail>> Group(List<inv_count_detail> details)
        {
            // An empty input still yields one empty group.
            return new List<List<inv_count_detail>>() { details };
        }
    }
}
