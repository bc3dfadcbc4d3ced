/*
 * Groups one wave's ID, its customer IDs, two decimal totals for picked and container quantity,
 * and a list of WaveShippingContainerPackDTO lines carrying per-line quantities.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class WaveQueryWithContainerDTO
    {
        public List<string> CUSTOMER_ID_LIST { get; set; }
        public decimal TOTAL_PICKED_QTY { get; set; }
        public decimal TOTAL_SCONTAINER_QTY { get; set; }
        public string WAVE_ID { get; set; }
        public List<SCM.WMS7.DTO.Rule.Shipping.WaveShippingContainerPackDTO> WAVE_SHIPPING_CONTAINER_PACK_LIST { get; set; }
    }
}
