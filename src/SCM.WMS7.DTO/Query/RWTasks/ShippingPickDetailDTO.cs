using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.RWTasks
{
    /// <summary>The request of ZaldafenService.PickLocCase (task, stock-up pick, location, SKU and the quantity picked), whose members it reads by hand; nothing maps or fills it.</summary>
    public class ShippingPickDetailDTO
    {
        public string LOC { get; set; }
        public string PICK_TASK_ID { get; set; }
        public string SKU_ID { get; set; }
        public string STOCK_PICK_ID { get; set; }
        public decimal STOCK_PICK_QTY { get; set; }
    }
}
