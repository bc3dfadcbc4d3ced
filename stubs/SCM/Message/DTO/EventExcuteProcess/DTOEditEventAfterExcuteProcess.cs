// Stand-in for another system of the suite (SCM.Message.DTO.EventExcuteProcess), which can't be had: declared from
// its uses in src/. One way the message service acts on an event (e-mail, message, URL redirect) as the WMS
// creates it through SCMMessageClinet.CreateEventExcuteProcess.
namespace SCM.Message.DTO.EventExcuteProcess
{
    public class DTOEditEventAfterExcuteProcess
    {
        public string ES_GUID { get; set; }
        public string ES_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_SEND_EMAIL { get; set; }
        public string EMAIL_TITLE { get; set; }
        public string EMAIL_CONTENT { get; set; }
        public string EMAIL_SENDEE { get; set; }
        public string IS_SEND_ATTACHMENT { get; set; }
        public string IS_SEND_MSG { get; set; }
        public string MSG_CONTENT { get; set; }
        public string MSG_SENDEE { get; set; }
        public string IS_URL_REDIRECT { get; set; }
        public string CURL_CONTENT { get; set; }
    }
}
