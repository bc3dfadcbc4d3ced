/*
 * Base workbench settings: the name of a status field and the list of fields to track.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Options
{
    public class WorkbenchOptions
    {
        public string StatusField { get; set; }
        public List<string> TrackingFields { get; set; }
    }
}
