/*
 * Second inspection for a QC id and a GUID, with a quantity that is not nullable.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    public class SecondaryInspectionDTO
    {
        public string GUID { get; set; }
        public decimal INSPECTION_QTY { get; set; }
        public string QC_ID { get; set; }
    }
}
