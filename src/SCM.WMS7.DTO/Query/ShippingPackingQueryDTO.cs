/*
 * Summarizes one packing record with its order, owner, customer and carrier ids and names, plus
 * wave, waybill and totals. PACKING_REVIEW_MODE and PACKING_STATUS_SC are ints that read 0 when
 * unset. TOTAL_CARTON_COUNT is a decimal that also reads 0, while TOTAL_PACKING_QTY stays null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingPackingQueryDTO
    {
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string EXTERNAL_PACKING_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string OWNER_NAME { get; set; }
        public int PACKING_REVIEW_MODE { get; set; }
        public int PACKING_STATUS_SC { get; set; }
        public string PACKING_TYPE_SC { get; set; }
        public string PACKING_UDF20 { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_PACKING_ID { get; set; }
        public decimal TOTAL_CARTON_COUNT { get; set; }
        public decimal? TOTAL_PACKING_QTY { get; set; }
        public string WAVE_ID { get; set; }
        public string WAYBILL_NO { get; set; }
    }
}
