/*
 * Quality query row: nullable expected and check quantities, an int CHECK_SC code, and RD_UDF10.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    public class ReceiptDetailsForQualityQueryDTO
    {
        public decimal? CHECK_QTY { get; set; }
        public int CHECK_SC { get; set; }
        public decimal? EXPECTED_QTY { get; set; }
        public string RD_UDF10 { get; set; }
    }
}
