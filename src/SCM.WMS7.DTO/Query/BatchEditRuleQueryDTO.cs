/*
 * Plain property bag of four strings naming a model, rule, button and direct-update flag.
 */
namespace SCM.WMS7.DTO.Query
{
    public class BatchEditRuleQueryDTO
    {
        public string MODEL_ID { get; set; }
        public string RULE_ID { get; set; }
        public string BUTTON_NAME { get; set; }
        public string IS_DIRECT_UDPATE { get; set; }
    }
}
