/*
 * Carries one returned line as a nullable line id and a nullable quantity.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.CALLELIN
{
    public class ReturnDetail
    {
        public decimal? LineId { get; set; }
        public decimal? Qty { get; set; }
    }
}
