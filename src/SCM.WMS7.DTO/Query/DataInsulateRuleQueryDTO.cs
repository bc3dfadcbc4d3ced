using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The data_insulate_rule row as the UI edits and lists it (registered against data_insulate_rule with AddModelDto in RegisterOraModel).
    /// </summary>
    public class DataInsulateRuleQueryDTO
    {
        public string DI_ID { get; set; }
        public string FIELD { get; set; }
        public string GROUPS { get; set; }
        public string GUID { get; set; }
        public string LOGIC { get; set; }
        public string OBJ_VALUE { get; set; }
        public string QUERY_METHOD { get; set; }
        public decimal SORTID { get; set; }
    }
}
