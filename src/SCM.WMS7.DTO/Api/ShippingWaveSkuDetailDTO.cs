/*
 * Carries one SKU's line in a shipping wave for a customer: ordered, allocated, picked, unpicked
 * and shipped quantities, SCONTAINER_QTY and pick identifiers. It holds both a single PICK_ID and
 * a PICK_ID_LIST, and the list stays null until assigned. SCONTAINER_QTY is non-nullable and
 * defaults to 0, unlike the other quantities.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingWaveSkuDetailDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string PICK_ID { get; set; }
        public List<string> PICK_ID_LIST { get; set; }
        public decimal SCONTAINER_QTY { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public decimal? UNPICKED_QTY { get; set; }
        public string UOM_ID { get; set; }
    }
}
