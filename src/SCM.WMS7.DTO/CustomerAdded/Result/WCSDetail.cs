/*
 * Holds a machine code plus start and end weight dates that are stored as nullable decimals.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomerAdded.Result
{
    public class WCSDetail
    {
        public decimal? End_Weight_Date { get; set; }
        public string Mach_Code { get; set; }
        public decimal? Start_Weight_Date { get; set; }
    }
}
