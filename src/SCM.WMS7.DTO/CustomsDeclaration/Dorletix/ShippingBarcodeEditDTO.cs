/*
 * Links one barcode id to one shipping order id, both held as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Dorletix
{
    public class ShippingBarcodeEditDTO
    {
        public string BARCODE_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
