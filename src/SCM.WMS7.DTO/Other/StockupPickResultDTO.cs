/*
 * Returns two completion flags, one for the location and one for the SKU, both false by default.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class StockupPickResultDTO
    {
        public bool LOC_PICK_COMPLETE { get; set; }
        public bool SKU_PICK_COMPLETE { get; set; }
    }
}
