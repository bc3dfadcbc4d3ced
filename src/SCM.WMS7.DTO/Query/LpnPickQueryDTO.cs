/*
 * Carries one pick on an LPN with its order, wave, zone and SKU context and its allocated, picked
 * and shipped quantities.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class LpnPickQueryDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public string LPN_ID { get; set; }
        public string ORDER_STATUS_SC { get; set; }
        public decimal? PICKED_QTY { get; set; }
        /// <summary>
        /// PICK_IDS is a list kept alongside the single PICK_ID, and it is null until assigned.
        /// </summary>
        public List<string> PICK_IDS { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string WAVE_ID { get; set; }
        public string ZONE_ID { get; set; }
        public string PICK_ID { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
    }
}
