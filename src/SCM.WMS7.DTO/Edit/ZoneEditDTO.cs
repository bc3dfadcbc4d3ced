/*
 * Holds one zone: its area, name and active flag, its virtual, pick-to and remnant locations, and
 * five user-defined fields. All of them are strings, so each is null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ZoneEditDTO
    {
        public string AREA_ID { get; set; }
        public string VIRTUAL_LOC { get; set; }
        public string ZONE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string PICK_TO_LOC { get; set; }
        public string REMNANT_TS_LOC { get; set; }
        public string ZONE_NAME { get; set; }
        public string Z_UDF1 { get; set; }
        public string Z_UDF2 { get; set; }
        public string Z_UDF3 { get; set; }
        public string Z_UDF4 { get; set; }
        public string Z_UDF5 { get; set; }
    }
}
