/*
 * Carries a scanned stockup location with its usage, zone, carrier type and workbench number.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.WebWork
{
    public class ScanLocStockupDTO
    {
        public string CARRIER_TYPE { get; set; }
        public string LOC { get; set; }
        public string LOC_USAGE { get; set; }
        public string WORK_BENCH_NO { get; set; }
        public string ZONE_ID { get; set; }
    }
}
