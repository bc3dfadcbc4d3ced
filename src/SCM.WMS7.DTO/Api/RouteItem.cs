/*
 * Holds one route entry: area code and name, text content, a check flag and a time, all as
 * strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class RouteItem
    {
        public string AreaCode { get; set; }
        public string AreaName { get; set; }
        public string Content { get; set; }
        public string IsCheck { get; set; }
        public string Time { get; set; }
    }
}
