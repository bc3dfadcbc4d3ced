/*
 * Describes one location change for an owner's SKU, from LOC to NEW_LOC. It is tied to a
 * BUSINESS_ORDER_ID and a trigger business type and carries a GUID and the
 * SKU_PIECE_LOC_OPTIMIZE_ADJ_ID string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReplenishmentSettingAdjEditDTO
    {
        public string BUSINESS_ORDER_ID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOC { get; set; }
        public string NEW_LOC { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_PIECE_LOC_OPTIMIZE_ADJ_ID { get; set; }
        public string TRIGGER_ADJ_BUSINESS_TYPE { get; set; }
        public string GUID { get; set; }
    }
}
