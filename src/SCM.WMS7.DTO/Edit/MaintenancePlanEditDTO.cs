using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class MaintenancePlanEditDTO
    {
        public string MAINTENANCE_PLAN_ID { get; set; }
        public string SKU_CONSTRAINT_ID { get; set; }
        public List<ConstraintsDetailEditDTO> SkuConstraintDetails { get; set; }
    }
}
