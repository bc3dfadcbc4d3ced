/*
 * Holds the shipping order, packing and carton identifiers a label print lookup can be keyed on,
 * each null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Print
{
    public class PrintLableQueryDTO
    {
        public string CartonNo { get; set; }
        public string PackingId { get; set; }
        public string ShippingOrderId { get; set; }
    }
}
