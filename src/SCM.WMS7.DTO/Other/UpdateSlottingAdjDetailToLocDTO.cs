/*
 * Identifies a slotting adjustment detail by GUID and adjustment id and carries a TO_LOC string
 * for it.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class UpdateSlottingAdjDetailToLocDTO
    {
        public string GUID { get; set; }
        public string SLOTTING_ADJ_ID { get; set; }
        public string TO_LOC { get; set; }
    }
}
