/*
 * Holds four mode and status strings for the sorting workbench. There is no key field, so nothing
 * here says which record they belong to.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SortingWorkBenchConfigEditDTO
    {
        public string ASSIGN_SOWING_GRID_PORT_MODEL { get; set; }
        public string EXECUTE_STATUS_TAG { get; set; }
        public string PICK_CHOOSE_MODEL { get; set; }
        public string PICK_CHOOSE_ORDER_TYPE { get; set; }
    }
}
