/*
 * Work order query row: ids, status, type and expected ship date as strings, with total, allocated
 * and picked quantities that are not nullable; the date is not parsed here.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.NORVERIA
{
    public class WorkOrderQueryDTO
    {
        public string EXPECT_SHIPPED_DATE { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string ORDER_ID { get; set; }
        public string ORDER_STATUS { get; set; }
        public string ORDER_TYPE { get; set; }
        public decimal TOTAL_ALLOCATED_QTY { get; set; }
        public decimal TOTAL_PICKED_QTY { get; set; }
        public decimal TOTAL_QTY { get; set; }
    }
}
