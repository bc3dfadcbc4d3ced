/*
 * Names a line by a nullable LINE_ID and carries its nullable COMPLETE_PACKING_QTY.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.LORROVEX
{
    public class UpdateTallyWorkDetailQtyDTO
    {
        public decimal? COMPLETE_PACKING_QTY { get; set; }
        public decimal? LINE_ID { get; set; }
    }
}
