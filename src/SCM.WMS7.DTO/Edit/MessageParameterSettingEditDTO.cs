/*
 * Holds one message setting keyed by GUID: call type, three filter criteria, a production line
 * code, a user id and a non-nullable display period that binds 0 when omitted.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class MessageParameterSettingEditDTO
    {
        public string CALL_TYPE { get; set; }
        public decimal DISPLAY_MESSAGE_TIME_PERIOD { get; set; }
        public string FILTER_CRITERIA1 { get; set; }
        public string FILTER_CRITERIA2 { get; set; }
        public string FILTER_CRITERIA3 { get; set; }
        public string GUID { get; set; }
        public string PRODUCTION_LINE_CODE { get; set; }
        public string USER_ID { get; set; }
    }
}
