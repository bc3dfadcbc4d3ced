// Stand-in for another system of the suite (SCM.Message.DTO.Model), which can't be had: declared from its uses in src/.
using System;

namespace SCM.Message.DTO.Model
{
    public class person_msg
    {
        public string M_TO { get; set; }
        public string IS_SYS { get; set; }
        public string IS_READ { get; set; }
        public string IS_PUSHED { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string MSG_CONTENT { get; set; }
        public string M_FROM { get; set; }
        public string GUID { get; set; }
    }
}
