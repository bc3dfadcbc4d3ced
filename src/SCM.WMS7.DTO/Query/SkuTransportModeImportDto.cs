/*
 * Holds one imported transport-mode row for an owner: shipping LPN and ton figures, volume and an
 * effective period, each nullable so a missing value stays null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SkuTransportModeImportDto
    {
        public DateTime? EFFECTIVE_DATE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? SHIPPING_LPN { get; set; }
        public decimal? SHIPPING_TON { get; set; }
        public string TRANSPORT_MODE_ID { get; set; }
        public decimal? VOLUME { get; set; }
    }
}
