/*
 * Holds one notice line of an early warning rule, keyed by rule id, GUID and a nullable LINE_ID,
 * with NOTICE_MODE, NOTICE_FORM, NOTICE_OBJECT, NOTICE_EMAIL and NOTICE_TEMPLATE as strings.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class EarlyWarningRuleNoticeEditDTO
    {
        public string EARLY_WARNING_RULE_ID { get; set; }
        public string GUID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string NOTICE_EMAIL { get; set; }
        public string NOTICE_FORM { get; set; }
        public string NOTICE_MODE { get; set; }
        public string NOTICE_OBJECT { get; set; }
        public string NOTICE_TEMPLATE { get; set; }
    }
}
