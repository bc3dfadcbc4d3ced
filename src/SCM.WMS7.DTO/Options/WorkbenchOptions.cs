using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Options
{
    public class WorkbenchOptions
    {
        public string StatusField { get; set; }
        public string TrackingFields { get; set; }
    }
}
