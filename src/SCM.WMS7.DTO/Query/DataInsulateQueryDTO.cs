using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The data_insulate row as the UI edits and lists it (registered against data_insulate with AddModelDto in RegisterOraModel).
    /// </summary>
    public class DataInsulateQueryDTO
    {
        public string DI_ID { get; set; }
        public string MODULE_NAME { get; set; }
        public string ROLE_ID { get; set; }
        public string ROLE_NAME { get; set; }
        public string USER_ID { get; set; }
        public string USER_NAME { get; set; }
    }
}
