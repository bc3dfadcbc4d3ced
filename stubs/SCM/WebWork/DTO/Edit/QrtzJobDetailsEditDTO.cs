// Stand-in for another system of the suite (SCM.WebWork.DTO.Edit), which can't be had: declared from its uses in src/.
using System.Collections.Generic;

namespace SCM.WebWork.DTO.Edit
{
    public class QrtzJobDetailsEditDTO
    {
        public string JOB_NAME { get; set; }
        public string CLASS_ID { get; set; }
        public string JOB_CLASS_NAME { get; set; }
        public string JOB_NAME_ALIAS { get; set; }
        public string JOB_GROUP { get; set; }
        public string TT_ID { get; set; }
        public Dictionary<string, string> JobParameters { get; set; }
    }
}
