namespace SCM.WMS7.DTO.Edit
{
    public class LabelGenerateRuleEditDTO
    {
        public string LABEL_RULE_ID { get; set; }
        public string LABEL_RULE_TYPE { get; set; }
    }
}
