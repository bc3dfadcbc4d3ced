/*
 * Summarises picking for one case and SKU: name, and ordered, allocated, picked and shipped
 * quantities, each nullable.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Altetix
{
    public class SerialPickInfo
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public string CASE_ID { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
