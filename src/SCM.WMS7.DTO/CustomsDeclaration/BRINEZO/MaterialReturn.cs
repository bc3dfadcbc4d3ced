/*
 * Records one material return for a work order: SKU, case, external lot, return location, and the
 * return quantity with its upper limit.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.BRINEZO
{
    public class MaterialReturn
    {
        public string CASE_ID { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public decimal? MAX_CAN_RETURN_QTY { get; set; }
        public string RETURN_LOC { get; set; }
        public decimal? RETURN_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string WORK_ORDER_ID { get; set; }
    }
}
