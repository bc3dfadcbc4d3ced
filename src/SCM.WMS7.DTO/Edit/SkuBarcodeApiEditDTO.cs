/*
 * Holds an owner's SKU barcode with its IS_SKU_BARCODE flag. It is declared in namespace
 * SCM.WMS7.DTO.Query even though it sits among the Edit files.
 */
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SkuBarcodeApiEditDTO
    {
        public string BARCODE { get; set; }
        public string IS_SKU_BARCODE { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
