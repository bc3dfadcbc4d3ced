using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The data_insulate_role row as the UI edits and lists it (registered against data_insulate_role with AddModelDto in RegisterOraModel).
    /// </summary>
    public class DataInsulateRoleQueryDTO
    {
        public string DI_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string ROLE_ID { get; set; }
        public string ROLE_NAME { get; set; }
    }
}
