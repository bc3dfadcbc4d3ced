/*
 * Carries the location id for a location stockup scan.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.WebWork
{
    public class ScanScanLocStockupPara
    {
        public string LocId { get; set; }
    }
}
