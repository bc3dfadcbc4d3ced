/*
 * Treats all details as one group and splits it into items by SKU, so each item holds every
 * location of one SKU.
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
    /// <summary>
    /// sku维度 
    /// </summary>
    public class RandomDimensionSku : RandomDimensionBase
    {
        public RandomDimensionSku(IWmsWorkContext unity) : base(unity) { }

        public override List<List<inv_count_detail>> Group(List<inv_count_detail> details)
        {
            // The whole input list forms the single group.
            return new List<List<inv_count_detail>>() { details };
        }

        public override List<List<inv_count_detail>> GroupItems(List<inv_count_detail> details)
        {
            // Replaces the base split by location with a split by SKU.
            return details.GroupBy(x => x.SKU_ID)
                .Select(x => x.ToList()).ToList();
        }
    }
}
