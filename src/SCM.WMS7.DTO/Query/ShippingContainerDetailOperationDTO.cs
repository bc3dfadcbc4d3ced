/*
 * Wraps a ShippingContainerEditDTO as ShppingContainerDTO with an optional LINE_ID and a
 * SHIPPING_CONTAINER_ID.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingContainerDetailOperationDTO
    {
        public SCM.WMS7.DTO.Edit.ShippingContainerEditDTO ShppingContainerDTO { get; set; }
        public decimal? LINE_ID { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
    }
}
