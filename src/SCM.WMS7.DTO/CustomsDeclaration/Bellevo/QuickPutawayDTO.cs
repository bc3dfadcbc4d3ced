/*
 * Requests a quick putaway of one SKU across several receipts, with an optional quantity.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Bellevo
{
    public class QuickPutawayDTO
    {
        public decimal? PutawayQty { get; set; }
        public List<string> Receiptids { get; set; }
        public string Skuid { get; set; }
    }
}
