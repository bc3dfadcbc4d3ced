using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The zone row as the UI edits and lists it (registered against zone with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ZoneImportDTO
    {
        public string IS_ACTIVE { get; set; }
        public string PICK_TO_LOC { get; set; }
        public string REMNANT_TS_LOC { get; set; }
        public string VIRTUAL_LOC { get; set; }
        public string ZONE_ID { get; set; }
        public string ZONE_NAME { get; set; }
        public string Z_UDF1 { get; set; }
        public string Z_UDF2 { get; set; }
        public string Z_UDF3 { get; set; }
        public string Z_UDF4 { get; set; }
        public string Z_UDF5 { get; set; }
    }
}
