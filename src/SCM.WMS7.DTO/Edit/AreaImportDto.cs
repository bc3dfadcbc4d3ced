using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The area row as the UI edits and lists it (registered against area with AddModelDto in RegisterOraModel).
    /// </summary>
    public class AreaImportDto
    {
        public string AREA_ID { get; set; }
        public string AREA_NAME { get; set; }
        public string AREA_TYPE { get; set; }
        public string A_UDF1 { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
