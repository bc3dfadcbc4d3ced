/*
 * One scan input: case, child-case indicator, SKU and GUID strings, plus a SCANNING_QTY that is
 * not nullable and defaults to zero.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.LORROVEX
{
    public class ScanningSerialNoDTO
    {
        public string CASE_ID { get; set; }
        public string IS_CHILD_CASE_ID { get; set; }
        public string SKU_ID { get; set; }
        public string GUID { get; set; }
        public decimal SCANNING_QTY { get; set; }
    }
}
