/*
 * Carries the location and zone ids for a pocket stockup scan.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.WebWork
{
    public class ScanPocketStockupPara
    {
        public string LocId { get; set; }
        public string ZoneId { get; set; }
    }
}
