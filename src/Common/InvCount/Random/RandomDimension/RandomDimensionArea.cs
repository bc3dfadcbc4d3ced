using System;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.InvCount.Random.RandomDimension
{
    /// <summary>
    /// Area dimension: the lines are grouped by the area of their location's zone.
    /// </summary>
    public class RandomDimensionArea : RandomDimensionBase
    {
        public RandomDimensionArea(IWmsWorkContext unity) : base(unity)
        {
        }

        public override System.Collections.Generic.List<System.Collections.Generic.List<inv_count_detail>> Group(System.Collections.Generic.List<inv_count_detail> details)
        {
            var areas = details.GroupBy(x => x.LOC)
                .Select(x => new
                {
                    LOC = x.Key,
                    AREA_ID = repo.GetByID<zone>(repo.GetByID<location>(x.Key).ZONE_ID)?.AREA_ID
                })
                .GroupBy(x => x.AREA_ID)
                .ToList();

            // Lines whose locations share an area are collected together, keeping the order of the
            // input details.
            return areas.Select(x =>
            {
                var areaLocIds = x.Select(n => n.LOC).ToList();
                return details.Where(n => areaLocIds.Contains(n.LOC)).ToList();
            }).ToList();
        }
    }
}
