using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingStockupDetailSkuDTO
    {
        public string EA_UOM_ID { get; set; }
        public string LOC { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public global::SCM.WMS7.DTO.Edit.SkuRuleEditDTO SKU_RULE { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public int? STOCKUP_STATUS_SC { get; set; }
        public string UOM_ID { get; set; }
        public string UOM_NAME { get; set; }
        public string DEFAULT_STOCKUP_RULE_ID { get; set; }

        /// <summary>
        /// The value, as text, of the field named <paramref name="field"/> (any case; a SSD_ or SOD_
        /// prefix of the property is ignored, as stock-up rule fields are stored without it); null
        /// when the line has no such field or it is empty.
        /// </summary>
        public string Decode(string field)
        {
            if (string.IsNullOrEmpty(field)) return null;
            foreach (var prop in GetType().GetProperties())
            {
                var name = prop.Name;
                if (string.Equals(name, field, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name.Replace("SSD_", "").Replace("SOD_", ""), field, StringComparison.OrdinalIgnoreCase))
                {
                    return prop.GetValue(this)?.ToString();
                }
            }
            return null;
        }
    }
}
