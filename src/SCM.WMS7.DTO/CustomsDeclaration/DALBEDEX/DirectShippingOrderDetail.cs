/*
 * Describes one order line by SKU id and name, with nullable ordered, picked and waiting
 * quantities and a nullable production date.
 */
using System;
namespace SCM.WMS7.DTO.CustomsDeclaration.DALBEDEX
{
    public class DirectShippingOrderDetail
    {
        public decimal? ORDER_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public decimal? WAIT_QTY { get; set; }
    }
}
