/*
 * Carries a single BARCODE_ID string, which is null until assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.Dorletix
{
    public class PackBarcodeEditDTO
    {
        public string BARCODE_ID { get; set; }
    }
}
