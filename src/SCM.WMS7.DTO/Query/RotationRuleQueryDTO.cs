/*
 * A rotation rule header for a warehouse, with id, name and three flags, each flag held as a
 * string rather than a bool.
 */
namespace SCM.WMS7.DTO.Query
{
    public class RotationRuleQueryDTO
    {
        public string IS_ACTIVE { get; set; }
        public string IS_DEFAULT { get; set; }
        public string IS_INV_GROUP { get; set; }
        public string ROTATION_RULE_ID { get; set; }
        public string WH_ID { get; set; }
        public string ROTATION_RULE_NAME { get; set; }
    }
}
