/*
 * Links a control id and a name to a rule detail GUID string.
 */
namespace SCM.WMS7.DTO.Api
{
    public class LongBarcodeRuleRegisterControlByMenu
    {
        public string CONTROL_ID { get; set; }
        public string NAME { get; set; }
        public string RULE_DETAIL_GUID { get; set; }
    }
}
