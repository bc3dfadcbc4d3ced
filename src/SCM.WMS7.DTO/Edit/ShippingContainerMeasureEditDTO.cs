/*
 * Carries a container id with its nullable length, width, height and total volume.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingContainerMeasureEditDTO
    {
        public decimal? HEIGHT { get; set; }
        public decimal? LENGTH { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public decimal? TOTAL_VOLUME { get; set; }
        public decimal? WIDTH { get; set; }
    }
}
