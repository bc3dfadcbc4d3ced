/*
 * Summarizes one SKU in a shipping container with its owner, UOM and pack quantity; SCONTAINER_QTY
 * is a non-nullable decimal that reads 0 when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingContainerDetailQuerySKUDTO
    {
        public string OWNER_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal SCONTAINER_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string UOM_ID { get; set; }
    }
}
