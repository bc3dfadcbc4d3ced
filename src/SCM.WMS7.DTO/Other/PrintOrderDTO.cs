/*
 * Holds an order's print header (external id, order date as a string, SHIPPING_RDER_ID) and its
 * detail lines.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class PrintOrderDTO
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public string ORDER_DATE { get; set; }
        public string SHIPPING_RDER_ID { get; set; }
        public List<PrintOrderDetailDTO> orderDetailList { get; set; }
    }
}
