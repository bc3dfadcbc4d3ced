// Stand-in for another system of the suite (SCM.Configration.DTO.Query), which can't be had: declared from its uses in src/.
using System;

namespace SCM.Configration.DTO.Query
{
    public class AttachmentQueryDTO
    {
        public string UDF1 { get; set; }
        public string GUID { get; set; }
        public string RELATED_ID { get; set; }
        public string TT_ID { get; set; }
        public string RELATED_TYPE { get; set; }
        public string DISPLAY_NAME { get; set; }
        public string FILE_PATH { get; set; }
        public string DOMAIN_NAME { get; set; }
        public string RELATED_FROM_TO { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string RELATED_KEY { get; set; }
    }
}
