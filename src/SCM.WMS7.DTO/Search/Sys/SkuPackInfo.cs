/*
 * Describes a SKU's packs for one owner and domain, both as a list of PackEditDTO and as the
 * string PackInfoStr, together with a nullable SHELF_LIFE_DAYS.
 */
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Search.Sys
{
    public class SkuPackInfo
    {
        public string DOMAIN_NAME { get; set; }
        public string OWNER_ID { get; set; }
        public string PackInfoStr { get; set; }
        public List<PackEditDTO> PackInfos { get; set; }
        public decimal? SHELF_LIFE_DAYS { get; set; }
        public string SKU_ID { get; set; }
    }
}
