/*
 * Summarises a return receipt: Qty is nullable and stays null when unset, while SkuClassCount is
 * an int that reads 0.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.TBrarito
{
    public class ReturnReceiptInfo
    {
        public string Position { get; set; }
        public decimal? Qty { get; set; }
        public int SkuClassCount { get; set; }
        public string VendorDesc { get; set; }
        public string VendorId { get; set; }
    }
}
