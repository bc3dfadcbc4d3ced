/*
 * Pairs an event-process edit object with its EventExecuteProcessType, which defaults to Email.
 */
namespace SCM.WMS7.DTO.Api.Message
{
    public class EventExcuteProcessRequest
    {
        public global::SCM.Message.DTO.EventExcuteProcess.DTOEditEventAfterExcuteProcess EventExcute { get; set; }
        public EventExecuteProcessType ProcessType { get; set; }
    }
}
