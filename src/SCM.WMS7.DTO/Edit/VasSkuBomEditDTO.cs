/*
 * Holds one editable record of an owner, a SKU and a value-added order id, with a nullable
 * quantity.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class VasSkuBomEditDTO
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string VAS_ORDER_ID { get; set; }
        public decimal? VAS_QTY { get; set; }
    }
}
