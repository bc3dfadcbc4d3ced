/*
 * One SKU line in a wave pick result, with total and surplus pick quantities as strings, order and
 * SKU version strings, pick detail id and pick unit; SKU_ID and skuId are separate properties.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class WaveSkusResult
    {
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SURPLUS_PICK_QTY { get; set; }
        public string TOTAL_QTY { get; set; }
        public string orderid { get; set; }
        public string orderver { get; set; }
        public string pickDetailId { get; set; }
        public string pickPackUom { get; set; }
        public string skuId { get; set; }
        public string skuVer { get; set; }
    }
}
