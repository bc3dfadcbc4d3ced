using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.NORVERIA
{
    public class WorkOrderQueryDTO
    {
        public DateTime? EXPECT_SHIPPED_DATE { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string ORDER_ID { get; set; }
        public string ORDER_STATUS { get; set; }
        public string ORDER_TYPE { get; set; }
        public string TOTAL_ALLOCATED_QTY { get; set; }
        public string TOTAL_PICKED_QTY { get; set; }
        public string TOTAL_QTY { get; set; }
    }
}
