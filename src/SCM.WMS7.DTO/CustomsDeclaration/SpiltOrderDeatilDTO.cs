/*
 * Describes one order detail line: LINE_ID is a nullable decimal, and the other eight properties
 * are strings for the fee department, NC key, order, receipt and shipping source or type codes, a
 * project remark and the shipping order id.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration
{
    public class SpiltOrderDeatilDTO
    {
        public string FEE_DEPARTMENT { get; set; }
        public decimal? LINE_ID { get; set; }
        public string NC_KEY { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string RECEIPT_ORDER_SOURCE_SC { get; set; }
        public string RECEIPT_TYPE_SC { get; set; }
        public string REMARK_PROJECT_FILE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_ORDER_SOURCE_SC { get; set; }
    }
}
