/*
 * Log record of one weight operation on an order, keyed by a GUID string. OPERATION_TIME and
 * OPERATION_WEIGHT are not nullable, so unset values read as the default date and zero.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.JALDAREN
{
    public class ShippingWeightLog
    {
        public string GUID { get; set; }
        public string OPERATION_BY { get; set; }
        public DateTime OPERATION_TIME { get; set; }
        public string OPERATION_TYPE { get; set; }
        public decimal OPERATION_WEIGHT { get; set; }
        public string ORDER_ID { get; set; }
    }
}
