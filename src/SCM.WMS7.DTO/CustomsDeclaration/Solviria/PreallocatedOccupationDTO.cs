/*
 * Carries a LOT_ATTR03 value with a nullable produce date and a nullable quantity; each of the
 * three is null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Solviria
{
    public class PreallocatedOccupationDTO
    {
        public string LOT_ATTR03 { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public decimal? QTY { get; set; }
    }
}
