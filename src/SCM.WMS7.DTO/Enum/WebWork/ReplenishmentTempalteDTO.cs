/*
 * Carries a replenishment template id, its mode, and its SKU and batch attribute codes.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.WebWork
{
    public class ReplenishmentTempalteDTO
    {
        public string REPLENISHMENT_TEMPLATE_ID { get; set; }
        public string REP_BATCH_ATTR_SC { get; set; }
        public string REP_MODE { get; set; }
        public string REP_SKU_ATTR_SC { get; set; }
    }
}
