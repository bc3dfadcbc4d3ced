/*
 * One step of a BOM validation rule: module, step and method, order type, an order constraint id
 * and that constraint's conditions.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class BomValidationRuleDetailEditDTO
    {
        public string BOM_VALIDATION_METHOD { get; set; }
        public string BOM_VALIDATION_MODULE { get; set; }
        public string BOM_VALIDATION_RULE_ID { get; set; }
        public string BOM_VALIDATION_STEP { get; set; }
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal? LINE_ID { get; set; }
        public string ORDER_CONSTRAINT_ID { get; set; }
        public string ORDER_TYPE { get; set; }
        /// <summary>
        /// Null unless set; each entry is one condition of the constraint.
        /// </summary>
        public List<ConstraintsDetailEditDTO> OrderConstraintDetails { get; set; }
    }
}
