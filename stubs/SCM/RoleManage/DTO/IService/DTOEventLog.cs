// Stand-in for another system of the suite (SCM.RoleManage.DTO.IService), which can't be had: declared from its uses in src/.
// One event log row as the message centre takes it (mapped by name from the WMS table event_log).
using System;

namespace SCM.RoleManage.DTO.IService
{
    public class DTOEventLog
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string EVENT_CODE { get; set; }
        public string EVENT_GID { get; set; }
        public string GROUP { get; set; }
        public string MERCY_GID { get; set; }
        public string MERCY_ID { get; set; }
        public string SERIALIZESTRING { get; set; }
        public string SYSID { get; set; }
        public string TT_ID { get; set; }
    }
}
