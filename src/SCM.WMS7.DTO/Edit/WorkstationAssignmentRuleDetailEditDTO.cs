using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class WorkstationAssignmentRuleDetailEditDTO
    {
        public string EQUIPMENT_CONSTRAINT_ID { get; set; }
        public List<ConstraintsDetailEditDTO> EquipmentConstraintDetails { get; set; }
        public decimal LINE_ID { get; set; }
        public string ORDER_CONSTRAINT_ID { get; set; }
        public List<ConstraintsDetailEditDTO> OrderConstraintDetails { get; set; }
        public string WS_ASSIGNMENT_RULE_ID { get; set; }
        public string SORT_FIELD1 { get; set; }
        public string SORT_SC1 { get; set; }
        public string SORT_FIELD2 { get; set; }
        public string SORT_SC2 { get; set; }
    }
}
