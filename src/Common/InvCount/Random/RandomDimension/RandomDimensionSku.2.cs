/*
 * Treats the whole SKU dimension as a single group, then splits items by SKU.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.InvCount.Random.RandomDimension
{
    public class RandomDimensionSku : RandomDimensionBase
    {
        public RandomDimensionSku(IWmsWorkContext unity) : base(unity)
        {
        }

        public override List<List<inv_count_detail>> Group(List<inv_count_detail> details)
        {
            // All details form one group, so no details are dropped at this stage.
            return new List<List<inv_count_detail>>() { details };
        }

        public override List<List<inv_count_detail>> GroupItems(List<inv_count_detail> details)
        {
            // Example: rows for SKUs X, Y, X give two lists, [X, X] and [Y], in first-seen order.
            return details.GroupBy(x => x.SKU_ID).Select(x => x.ToList()).ToList();
        }
    }
}
