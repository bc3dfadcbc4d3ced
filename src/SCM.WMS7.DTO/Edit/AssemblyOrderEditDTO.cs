using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class AssemblyOrderEditDTO
    {
        public string ASSEMBLY_ID { get; set; }
        public string ASSEMBLY_LOC { get; set; }
        public string ASSEMBLY_MODE { get; set; }
        public List<AssemblyBomDetailEditDTO> ASSEMBLY_ORDER_BOM_DETAILS { get; set; }
        public string ASSEMBLY_PUTAWAY_LOC { get; set; }
        public decimal? ASSEMBLY_QTY { get; set; }
        public string ASSEMBLY_STATUS { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public List<AssemblyBomDetailEditDTO> DETAILS { get; set; }
        public string EXTERNAL_ASSEMBLY_ID { get; set; }
        public string MANUFACTURE_PLAN_ID { get; set; }
        public string OMS_LINE_ID { get; set; }
        public string OMS_ORDER_ID { get; set; }
        public string ORDER_FROM_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string PRODUCTION_LINE { get; set; }
        public DateTime? REQUIRE_ASSEMBLY_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
