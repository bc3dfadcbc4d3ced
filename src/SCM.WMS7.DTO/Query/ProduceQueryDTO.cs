/*
 * Query fields for production by load, LPN, SKU id and item name, all kept as text.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ProduceQueryDTO
    {
        public string ItemName { get; set; }
        public string LOAD_ID { get; set; }
        public string LPN_ID { get; set; }
        public string SkuId { get; set; }
    }
}
