/*
 * Carries one row of a wave stock pick query: location and converge location, owner, SKU and name,
 * picked quantity and unit, produce date, a lot attribute, remarks and the shipping order ids.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.ExpandAttribute
{
    public class ShippingWaveStockPickQueryResponeDTO : SCM.WMS7.DTO.Api.IsDataCompleted
    {
        public bool IS_FLLING_PROGRAMING { get; set; }
        public string LOC { get; set; }
        public string LOC_CONVERGE { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string PICKED_UOM { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public List<string> SHIPPING_ORDER_IDS { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_LOC_CONVERGE_REMARK_ATTR3 { get; set; }
        public string SKU_NAME { get; set; }
        public string SOD_REMARK { get; set; }
        /// <summary>
        /// Both bool flags default to false, and the nullable quantity and date default to null,
        /// when a row is built without them.
        /// </summary>
        public bool IsCompleted { get; set; }
    }
}
