/*
 * Result of an exceed-inventory search: a list of SKU ids and a list of vinventory rows.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect.DTO
{
    public class SearchExceedInvOutputDTO
    {
        public List<string> SkuIds { get; set; }

        public List<vinventory> Invs { get; set; }
    }
}
