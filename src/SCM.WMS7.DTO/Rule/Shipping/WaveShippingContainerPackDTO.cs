/*
 * Holds one per-customer line of a wave with pack and pick IDs and nullable picked and
 * shipping-container quantities; WaveQueryWithContainerDTO holds a list of these.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Rule.Shipping
{
    public class WaveShippingContainerPackDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string PACK_ID { get; set; }
        public string PICK_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal? SCONTAINER_QTY { get; set; }
        public string WAVE_ID { get; set; }
    }
}
