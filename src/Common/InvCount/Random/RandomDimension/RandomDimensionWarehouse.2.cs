/*
 * At the warehouse dimension, every detail goes into a single group, and an empty input gives one
 * empty group.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.InvCount.Random.RandomDimension
{
    public class RandomDimensionWarehouse : RandomDimensionBase
    {
        public RandomDimensionWarehouse(IWmsWorkContext unity) : base(unity)
        {
        }

        public override List<List<inv_count_detail>> Group(List<inv_count_detail> details)
        {
            return new List<List<inv_count_detail>>() { details };
        }
    }
}
