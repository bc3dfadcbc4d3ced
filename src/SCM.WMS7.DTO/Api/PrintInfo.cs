/*
 * Groups printer text settings with a WaybillPrintType, which takes that enum's default value when
 * not set.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class PrintInfo
    {
        public string Port { get; set; }
        public string PrintName { get; set; }
        public string PrintTemplate { get; set; }
        public WaybillPrintType WaybillPrintType { get; set; }
    }
}
