/*
 * Holds one carton row keyed by shipping order and packing id. CARTON_WEIGHT and THEORY_WEIGHT are
 * nullable, so an unweighed carton keeps null rather than 0, and their difference is null when
 * either is null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VPackingDetailListQueryDTO
    {
        public string CARTON_NO { get; set; }
        public decimal? CARTON_WEIGHT { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_PACKING_ID { get; set; }
        public decimal? THEORY_WEIGHT { get; set; }
    }
}
