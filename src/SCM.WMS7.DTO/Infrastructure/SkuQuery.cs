/*
 * Lookup input that holds a barcode and an owner id.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Infrastructure
{
    public class SkuQuery
    {
        public string Barcode { get; set; }
        public string OwnerId { get; set; }
    }
}
