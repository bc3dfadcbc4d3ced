/*
 * Carries what an express print needs: shipping and external order ids, waybill number, printer
 * name and print function.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class PrintExpressDTO
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public string PRINTER_NAME { get; set; }
        public string PRINT_FUNCTION { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string WAYBILL_NO { get; set; }
    }
}
