/*
 * Describes one status bar entry: status field and value, display name, HTML for selected and
 * unselected states, and an index as both int and name.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class StatusBar
    {
        public string StatusField { get; set; }
        public string StatusName { get; set; }
        public string StatusNotSelHtml { get; set; }
        public string StatusSelHtml { get; set; }
        public string StatusValue { get; set; }
        public int idxInt { get; set; }
        public string idxName { get; set; }
    }
}
