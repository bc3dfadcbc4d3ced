/*
 * Holds one label record, which carries the LABEL_RULE_ID name that LabelGenerateRuleEditDTO also
 * uses, plus a type and four free text fields.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class LabelEditDTO
    {
        public string GUID { get; set; }
        public string LABEL_ID { get; set; }
        public string LABEL_RULE_ID { get; set; }
        public string LABEL_TYPE { get; set; }
        public string LABEL_UDF1 { get; set; }
        public string LABEL_UDF2 { get; set; }
        public string LABEL_UDF3 { get; set; }
        public string LABEL_UDF4 { get; set; }
    }
}
