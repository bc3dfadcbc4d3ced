/*
 * Holds SEQ_NO, LOC and SKU_ID for a SHIPPING_CONTAINER_ID with a nullable ACTUAL_CASE_PICK_QTY.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingContainerPickQueryDTO
    {
        public decimal? ACTUAL_CASE_PICK_QTY { get; set; }
        public string LOC { get; set; }
        public decimal? SEQ_NO { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
