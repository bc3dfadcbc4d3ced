/*
 * Describes one attribute slot of a lot template in a warehouse: the LOT_ATTR field it maps to,
 * its label, type, sequence number and value, inbound and outbound defaults, and its visibility,
 * mandatory and active flags, all held as strings except the sequence.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class LotTemplateDetailQueryDTO
    {
        /// <summary>
        /// Null until assigned. It holds key/value pairs for a drop-down, and a Dictionary throws
        /// on Add when a key is duplicated.
        /// </summary>
        public Dictionary<string, string> DicDropDownData { get; set; }
        public string LOT_ATTR_FIELD { get; set; }
        public decimal? LOT_ATTR_SEQNO { get; set; }
        public string LOT_ATTR_TYPE { get; set; }
        public string LOT_ATTR_VALUE { get; set; }
        public string IS_ACTIVE { get; set; }
        public string LOT_ATTR_DEFAULT_IN { get; set; }
        public string LOT_ATTR_DEFAULT_OT { get; set; }
        public string LOT_ATTR_LABEL { get; set; }
        public string LOT_ATTR_MANDATORY_IN { get; set; }
        public string LOT_ATTR_MANDATORY_KEY { get; set; }
        public string LOT_ATTR_NO { get; set; }
        public string LOT_ATTR_RF_VISIBLE { get; set; }
        public string LOT_ATTR_WEB_VISIBLE { get; set; }
        public string LOT_TEMPLATE_ID { get; set; }
        public string WCS_USE_FIELD { get; set; }
        public string WH_ID { get; set; }
    }
}
