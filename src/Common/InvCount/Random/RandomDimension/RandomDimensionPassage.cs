/*
 * Groups count details by the passage of their location, giving one list per passage.
 */
using SCM.Contract.WMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.InvCount.RandomDimension;
using Quantum.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.InvCount.Random.RandomDimension
{
    public class RandomDimensionPassage : RandomDimensionBase
    {
        public RandomDimensionPassage(IWmsWorkContext unity) : base(unity) { }

        public override List<List<inv_count_detail>> Group(List<inv_count_detail> details)
        {
            // Reads each distinct location once from the repository, then groups the locations by
            // PASSAGE.
            var passages = details.GroupBy(x => x.LOC)
                .Select(x => new
                {
                    LOC = x.Key,
                    PASSAGE = repo.GetByID<location>(x.Key).PASSAGE
                })
                .GroupBy(x => x.PASSAGE)
                .ToList();

            // Each group rebuilds its list from the original details, so lines keep input order.
            // Example: lines at A1, B1, A2, with A1 and A2 in one passage, give [A1, A2] and [B1].
            return passages.Select(x =>
            {
                var passageLocIds = x.Select(x => x.LOC).ToList();
                return details.Where(x => passageLocIds.Contains(x.LOC)).ToList();
            }).ToList();
        }
    }
}
