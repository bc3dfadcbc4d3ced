/*
 * Bundles an owner, a SKU, a LotAttributeDTO and a FilterWhere text value, all null until
 * assigned.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class PutawayLocInfo
    {
        public string FilterWhere { get; set; }
        public LotAttributeDTO Lot { get; set; }
        public string OwnerId { get; set; }
        public string SkuId { get; set; }
    }
}
