// Part of the stand-ins for the other systems of the suite: one way the message centre acts on an event
// (e-mail, message, URL redirect), kept per event setting (ES_GUID), process type and line.
using SCM.Message.DTO.EventExcuteProcess;

namespace SCM.StandIns
{
    public class SuiteEventProcess
    {
        public string EsGuid { get; set; }
        public string ProcessType { get; set; }
        public decimal LineId { get; set; }
        public DTOEditEventAfterExcuteProcess Process { get; set; }
    }
}
