/*
 * A plain data carrier with no behaviour: every member is an auto-property, so nothing checks or
 * links the values; SHIPPING_LPN, SHIPPING_TON and VOLUME read 0 until set, while the nullable
 * dates read null.
 */
using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The sku_transport_mode row as the UI edits and lists it (registered against sku_transport_mode with AddModelDto in RegisterOraModel).
    /// </summary>
    public class SkuTransportModeDto
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        /// <summary>
        /// DAY, MONTH and YEAR are strings held apart from YEAR_MONTH_DAY, and nothing here derives
        /// one from the others, so a writer must set each one it needs.
        /// </summary>
        public string DAY { get; set; }
        public string ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string MONTH { get; set; }
        public string OWNER_ID { get; set; }
        public decimal SHIPPING_LPN { get; set; }
        public decimal SHIPPING_TON { get; set; }
        public string TRANSPORT_MODE_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public decimal VOLUME { get; set; }
        public string YEAR { get; set; }
        public string YEAR_MONTH_DAY { get; set; }
        public decimal? EFFECTIVE_DATE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
    }
}
