/*
 * Counts of created, generated, planned and carrier handovers, all ints that default to zero, plus
 * the carrier handover rows.
 */
using SCM.WMS7.DTO.Common;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class HandoverListQueryDTO
    {
        public int CREATED_HANDOVER_NUM { get; set; }
        public List<CarrierHandoverList> CarrierHandoverList { get; set; }
        public int GENERATE_HANDOVER_NUM { get; set; }
        public int HANDOVER_CARRIER_NUM { get; set; }
        public int PLAN_GENERATE_HANDOVER_NUM { get; set; }
    }
}
