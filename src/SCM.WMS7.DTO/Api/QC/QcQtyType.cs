/*
 * Tags a non-nullable Qty, 0 when unset, with type and reason text.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.QC
{
    public class QcQtyType
    {
        public string QcReason { get; set; }
        public string QcType { get; set; }
        public decimal Qty { get; set; }
    }
}
