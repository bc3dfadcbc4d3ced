using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The constraints_detail row as the UI edits and lists it (registered against constraints_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ConstraintsDetailQueryDTO
    {
        public string CONDITIONS { get; set; }
        public string CONSTRAINT_ID { get; set; }
        public string FIELD_TABLE { get; set; }
        public string GROUP { get; set; }
        public decimal LINE_ID { get; set; }
        public string OPERATOR { get; set; }
        public string TABLE_FIELD { get; set; }
        public string TABLE_FIELD_NAME { get; set; }
        public string TABLE_NAME_SC { get; set; }
        public string VALUE { get; set; }
    }
}
