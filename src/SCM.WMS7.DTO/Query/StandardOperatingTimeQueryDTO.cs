using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The standard_working_hours row as the UI edits and lists it (registered against standard_working_hours with AddModelDto in RegisterOraModel).
    /// </summary>
    public class StandardOperatingTimeQueryDTO
    {
        public string WSWH_ID { get; set; }
        public string WSWH_STEP { get; set; }
        public string WSWH_TYPE { get; set; }
    }
}
