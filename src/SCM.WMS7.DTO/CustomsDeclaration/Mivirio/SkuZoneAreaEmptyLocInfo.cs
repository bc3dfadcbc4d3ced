/*
 * Gives, per SKU and owner, the empty location count in one zone and in one area, as two int
 * counts that are not nullable, next to their ids.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Mivirio
{
    public class SkuZoneAreaEmptyLocInfo
    {
        public int AREA_ENPTY_LOC_COUNT { get; set; }
        public string AREA_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public int ZONE_ENPTY_LOC_COUNT { get; set; }
        public string ZONE_ID { get; set; }
    }
}
