/*
 * One printed order line: SKU id and name with a nullable order quantity.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class PrintOrderDetailDTO
    {
        public decimal? ORDER_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
