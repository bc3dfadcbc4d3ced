namespace SCM.WMS7.DTO.Api.Message
{
    public class EventExcuteProcessRequest
    {
        public string EventExcute { get; set; }
        public EventExecuteProcessType ProcessType { get; set; }
    }
}
