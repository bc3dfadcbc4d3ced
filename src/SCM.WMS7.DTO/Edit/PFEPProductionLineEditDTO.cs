/*
 * Links a SKU, by SKU_GID and SKU_ID, to a production line for an owner under
 * PFEP_PRODUCTION_LINE_ID, all as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PFEPProductionLineEditDTO
    {
        public string OWNER_ID { get; set; }
        public string PFEP_PRODUCTION_LINE_ID { get; set; }
        public string PRODUCTION_LINE_ID { get; set; }
        public string SKU_GID { get; set; }
        public string SKU_ID { get; set; }
    }
}
