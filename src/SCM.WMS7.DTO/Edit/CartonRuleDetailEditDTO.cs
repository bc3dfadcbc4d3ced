/*
 * One line of a carton rule: the carton for SKUs matched by id, class, group, features,
 * temperature, freight class and life cycle, plus a constraint with its conditions.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class CartonRuleDetailEditDTO
    {
        public string CARTON_ID { get; set; }
        public string CARTON_RULE_ID { get; set; }
        public string CONSTRAINTS_ID { get; set; }
        /// <summary>
        /// Null unless set; CONSTRAINTS_ID names the constraint these conditions belong to.
        /// </summary>
        public List<ConstraintsDetailEditDTO> ConstraintsDetailEditDTOs { get; set; }
        public string FREIGHT_CLASS_SC { get; set; }
        public string LIEF_CYCLE { get; set; }
        public decimal LINE_ID { get; set; }
        public string SKU_CLASS_ID { get; set; }
        public string SKU_FEATURES { get; set; }
        public string SKU_GROUP1 { get; set; }
        public string SKU_ID { get; set; }
        public string TEMPERATURE_PSC { get; set; }
    }
}
