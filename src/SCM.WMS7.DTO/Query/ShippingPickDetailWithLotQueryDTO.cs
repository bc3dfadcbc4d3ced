/*
 * Ties a pick id to a shipping container, with IS_BIND_CONTAINER as a text flag rather than a
 * bool.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingPickDetailWithLotQueryDTO
    {
        public string IS_BIND_CONTAINER { get; set; }
        public string PICK_ID { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
    }
}
