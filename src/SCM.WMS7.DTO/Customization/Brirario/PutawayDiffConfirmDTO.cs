/*
 * Holds a SKU id, a nullable decimal DiffQty and a list of receipt id strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.Brirario
{
    public class PutawayDiffConfirmDTO
    {
        public decimal? DiffQty { get; set; }
        public List<string> Receiptids { get; set; }
        public string Skuid { get; set; }
    }
}
