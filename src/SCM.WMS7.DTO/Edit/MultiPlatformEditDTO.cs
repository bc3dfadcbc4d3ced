/*
 * Holds one carrier platform row: carrier, interface and sheet settings, two URLs, an active flag,
 * a line id and audit stamps.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class MultiPlatformEditDTO
    {
        public string CARRIER_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMIZE_URL { get; set; }
        public string ELECTRONIC_SHEET { get; set; }
        public string EXPRESS_INTERFACE { get; set; }
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// LINE_ID is nullable here, so it stays null when not sent, unlike the non-nullable
        /// LINE_ID of MultiPointCarryRuleDetailEditDTO.
        /// </summary>
        public decimal? LINE_ID { get; set; }
        public string PRINTING_URL { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
