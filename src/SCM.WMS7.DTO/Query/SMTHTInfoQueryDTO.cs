/*
 * Holds HT, PN and SMT with five free-text fields; all are strings and stay null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SMTHTInfoQueryDTO
    {
        public string HT { get; set; }
        public string PN { get; set; }
        public string SMT { get; set; }
        public string SMT_HT_UDF1 { get; set; }
        public string SMT_HT_UDF2 { get; set; }
        public string SMT_HT_UDF3 { get; set; }
        public string SMT_HT_UDF4 { get; set; }
        public string SMT_HT_UDF5 { get; set; }
    }
}
