/*
 * Holds one transport-mode figure for an OWNER_ID and a date, with LPN, ton and volume amounts
 * plus audit fields. There is no logic.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuTransportModeEditDTO
    {
        public decimal? EFFECTIVE_DATE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string OWNER_ID { get; set; }
        public string TRANSPORT_MODE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        /// <summary>
        /// DAY, MONTH, YEAR and YEAR_MONTH_DAY are separate strings. Nothing here derives one from
        /// the others, so whoever fills them must keep them consistent.
        /// </summary>
        public string DAY { get; set; }
        public string ID { get; set; }
        public string MONTH { get; set; }
        /// <summary>
        /// SHIPPING_LPN and SHIPPING_TON are non-nullable decimals, as is VOLUME, so missing
        /// amounts read 0.
        /// </summary>
        public decimal SHIPPING_LPN { get; set; }
        public decimal SHIPPING_TON { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public decimal VOLUME { get; set; }
        public string YEAR { get; set; }
        public string YEAR_MONTH_DAY { get; set; }
    }
}
