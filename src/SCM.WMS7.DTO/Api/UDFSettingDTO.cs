/*
 * Holds a fixed subset of UDF strings, UDF1 to UDF10 plus UDF14, 18, 19, 20, 22 and 35, along with
 * a remark and SUB_ORDER. Numbers outside that set, such as UDF11, have no property here. Every
 * field is null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class UDFSettingDTO
    {
        public string REMARK { get; set; }
        public string SUB_ORDER { get; set; }
        public string UDF1 { get; set; }
        public string UDF10 { get; set; }
        public string UDF14 { get; set; }
        public string UDF18 { get; set; }
        public string UDF19 { get; set; }
        public string UDF2 { get; set; }
        public string UDF20 { get; set; }
        public string UDF22 { get; set; }
        public string UDF3 { get; set; }
        public string UDF35 { get; set; }
        public string UDF4 { get; set; }
        public string UDF5 { get; set; }
        public string UDF6 { get; set; }
        public string UDF7 { get; set; }
        public string UDF8 { get; set; }
        public string UDF9 { get; set; }
    }
}
