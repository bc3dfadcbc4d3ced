/*
 * Splits count details into one group per aisle. The LOC and PASSAGE values of the detail
 * locations are loaded in a single query, then grouped in memory by PASSAGE.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.InvCount.Random.RandomDimension
{
    public class RandomDimensionPassage : RandomDimensionBase
    {
        public RandomDimensionPassage(IWmsWorkContext unity) : base(unity)
        {
        }

        public override List<List<inv_count_detail>> Group(List<inv_count_detail> details)
        {
            var result = new List<List<inv_count_detail>>();
            var locIds = details.Select(x => x.LOC).Distinct().ToList();
            // Only locations with PASSAGE above zero are kept. Details at other locations, or at
            // locations with no row, end up in no group.
            var locations = repo.GetQueryableByQuery<location>(x => locIds.Contains(x.LOC) && x.PASSAGE > 0, false);
            foreach (var v in locations.Select(x => new { x.LOC, x.PASSAGE }).ToList().GroupBy(x => x.PASSAGE))
            {
                var passageLocIds = v.Select(x => x.LOC).ToList();
                // With locations A1 and A2 in passage 3 and B1 in passage 4, the result holds two
                // lists: the details at A1/A2, and the details at B1.
                var passageDetails = details.Where(x => passageLocIds.Contains(x.LOC)).ToList();
                result.Add(passageDetails);
            }
            return result;
        }
    }
}
