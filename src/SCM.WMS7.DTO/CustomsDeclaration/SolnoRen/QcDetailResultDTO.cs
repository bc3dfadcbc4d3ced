/*
 * QC result for one line: Qty and UnQty are not nullable and default to zero, plus a remark.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    public class QcDetailResultDTO
    {
        public decimal? LineId { get; set; }
        public decimal Qty { get; set; }
        public string Remark { get; set; }
        public decimal UnQty { get; set; }
    }
}
