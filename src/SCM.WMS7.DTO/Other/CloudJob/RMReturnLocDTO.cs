/*
 * Six string properties with no behaviour; every one starts null, so a reader must treat null as
 * not given.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other.CloudJob
{
    public class RMReturnLocDTO
    {
        public string LOC_USAGE_SC { get; set; }
        public string SQL_WHERE { get; set; }
        public string STATUS { get; set; }
        public string STORAGE_PORT { get; set; }
        public string UDF_INFO { get; set; }
        public string ZONE_ID { get; set; }
    }
}
