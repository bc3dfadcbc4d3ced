/*
 * Request for a wave pick, naming the wave, shipping order, SKU, location and LPN, and listing the
 * pick IDs and segment numbers.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class WavePickDTO
    {
        public List<string> SEGMENT_NO { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SkuId { get; set; }
        public string WaveId { get; set; }
        public string LPN_NO { get; set; }
        public string Loc { get; set; }
        public List<string> PickIds { get; set; }
        /// <summary>
        /// Non-nullable, so an omitted quantity arrives as 0 rather than null.
        /// </summary>
        public decimal PickQty { get; set; }
    }
}
