/*
 * Carries a pocket stockup scan: box id and type, zone and workbench number.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.WebWork
{
    public class ScanPocketStockupDTO
    {
        public string BOX_ID { get; set; }
        public string BOX_TYPE { get; set; }
        public string WORK_BENCH_NO { get; set; }
        public string ZONE_ID { get; set; }
    }
}
