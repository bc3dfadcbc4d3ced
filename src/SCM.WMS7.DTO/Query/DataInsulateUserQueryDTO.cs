using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The data_insulate_user row as the UI edits and lists it (registered against data_insulate_user with AddModelDto in RegisterOraModel).
    /// </summary>
    public class DataInsulateUserQueryDTO
    {
        public string DI_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string USER_ID { get; set; }
        public string USER_NAME { get; set; }
    }
}
