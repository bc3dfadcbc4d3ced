/*
 * Describes one menu entry by ID, name, URL, module and controller. MenuPath is a list of strings
 * that is null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.QuickSearch
{
    public class QuickSearchMenuDTO
    {
        public string MenuID { get; set; }
        public string MenuName { get; set; }
        public List<string> MenuPath { get; set; }
        public string MenuUrl { get; set; }
        public string Module { get; set; }
        public string ControllerName { get; set; }
    }
}
