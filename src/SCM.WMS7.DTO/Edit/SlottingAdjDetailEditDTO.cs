/*
 * Holds one line of a slotting adjustment, with no logic. It pairs a SKU_ID and its ABC and
 * location codes with a LOC and a TO_LOC.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SlottingAdjDetailEditDTO
    {
        public string ABC { get; set; }
        public string GUID { get; set; }
        public string LOC { get; set; }
        public string LOC_ABC_SC { get; set; }
        public string LOC_USAGE_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        /// <summary>
        /// SLOTTING_ADJ_ID matches SlottingAdjEditDTO.SLOTTING_ADJ_ID by name only; callers copy it
        /// in.
        /// </summary>
        public string SLOTTING_ADJ_ID { get; set; }
        public string TO_LOC { get; set; }
        public decimal LINE_ID { get; set; }
        /// <summary>
        /// SLOTTING_ADJ_STATUS is a plain int, like the one on SlottingAdjEditDTO, and reads 0 when
        /// unset. The two are set independently.
        /// </summary>
        public int SLOTTING_ADJ_STATUS { get; set; }
    }
}
