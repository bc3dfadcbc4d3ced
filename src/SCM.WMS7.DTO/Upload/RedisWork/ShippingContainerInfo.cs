/*
 * Describes one shipping container by its ids, LPN number and pick id, with an integer STATUS that
 * reads 0 when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Upload.RedisWork
{
    public class ShippingContainerInfo
    {
        public string LPN_NO { get; set; }
        public string PICK_ID { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public int STATUS { get; set; }
    }
}
