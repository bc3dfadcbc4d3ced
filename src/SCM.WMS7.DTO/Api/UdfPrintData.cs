/*
 * One print entry that pairs a Header and a Type string with a list of string values in Data.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class UdfPrintData
    {
        public List<string> Data { get; set; }
        public string Header { get; set; }
        public string Type { get; set; }
    }
}
