/*
 * Open API request that names Interface, Whs and TTID, plus three free-form extra arguments,
 * ExArg1 to ExArg3.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.ApiDataDTO
{
    public class OpenApiRequest
    {
        public string ExArg1 { get; set; }
        public string ExArg2 { get; set; }
        public string ExArg3 { get; set; }
        public string Interface { get; set; }
        public string TTID { get; set; }
        public string Whs { get; set; }
    }
}
