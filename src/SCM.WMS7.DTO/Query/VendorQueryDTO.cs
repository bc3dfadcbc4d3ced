using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VendorQueryDTO
    {
        public string VENDOR_TYPE { get; set; }
        public string VENDOR_UDF1 { get; set; }
        public string VENDOR_UDF2 { get; set; }
        public string VENDOR_UDF3 { get; set; }
        public string VENDOR_UDF4 { get; set; }
        public decimal VENDOR_UDF5 { get; set; }
    }
}
