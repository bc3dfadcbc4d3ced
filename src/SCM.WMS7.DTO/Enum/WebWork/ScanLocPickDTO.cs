/*
 * Carries a scanned pick location and the workbench number.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.WebWork
{
    public class ScanLocPickDTO
    {
        public string LOC { get; set; }
        public string WORK_BENCH_NO { get; set; }
    }
}
