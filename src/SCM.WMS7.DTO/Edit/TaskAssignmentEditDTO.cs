/*
 * Groups one assignment: who assigned it and when, the picks as a single string, and the stock-up
 * lines as a list that stays null unless set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TaskAssignmentEditDTO
    {
        public string ASSIGN_BY { get; set; }
        public DateTime? ASSIGN_DATE { get; set; }
        public string PickIds { get; set; }
        public List<ShippingStockupDetailEditDTO> StockupDetailList { get; set; }
    }
}
