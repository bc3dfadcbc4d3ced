using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The label row as the UI edits and lists it (registered against label with AddModelDto in RegisterOraModel).
    /// </summary>
    public class LabelQueryDTO
    {
        public string GUID { get; set; }
        public string LABEL_ID { get; set; }
        public string LABEL_RULE_ID { get; set; }
        public string LABEL_TYPE { get; set; }
        public string LABEL_UDF1 { get; set; }
        public string LABEL_UDF2 { get; set; }
        public string LABEL_UDF3 { get; set; }
        public string LABEL_UDF4 { get; set; }
    }
}
