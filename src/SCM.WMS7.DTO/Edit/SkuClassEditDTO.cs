/*
 * Holds a SKU class's settings: its id, parent id and name; its pack, lot template, warehouse and
 * domain; its rule ids for allocation, putaway, rotation, QC, serial and validation; its
 * shelf-life limits; and its SC_UDF fields.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuClassEditDTO
    {
        public string PACK_ID { get; set; }
        public string SKU_CLASS_ID { get; set; }
        public string SKU_CLASS_ID_PARENT { get; set; }
        public string ALLOCATE_RULE_ID { get; set; }
        public string CARTON_GROUP { get; set; }
        public string DOMAIN_NAME { get; set; }
        /// <summary>
        /// INBOUND_SHELFLIFE_BL is a nullable int but OUTBOUND_SHELFLIFE_BL is a nullable decimal,
        /// so code that handles both must convert between them. A null means no value was given.
        /// </summary>
        public int? INBOUND_SHELFLIFE_BL { get; set; }
        public string IS_TRACK_VENDOR { get; set; }
        public string LOT_TEMPLATE_ID { get; set; }
        public string MOVE_PUTAWAY_RULE_ID { get; set; }
        public decimal? OUTBOUND_SHELFLIFE_BL { get; set; }
        public string PALLETIZED_RULE_ID { get; set; }
        public string PREALLOCATE_RULE_ID { get; set; }
        public string PUTAWAY_RULE_ID { get; set; }
        public string QC_RULE_ID { get; set; }
        public string REP_PUTAWAY_RULE_ID { get; set; }
        public string ROTATION_RULE_ID { get; set; }
        public string SC_UDF1 { get; set; }
        public string SC_UDF2 { get; set; }
        public string SC_UDF6 { get; set; }
        public string SERIAL_RULE_ID { get; set; }
        public string SKU_CLASS_NAME { get; set; }
        public string VALIDATION_IN_RULE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
