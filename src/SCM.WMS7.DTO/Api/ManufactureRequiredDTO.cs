/*
 * One manufacturing requirement for an owner's SKU, naming its source, type, standard processes,
 * priority and required quantity. It links to order records through EXTERNAL_ORDER_ID,
 * OMS_ORDER_ID with OMS_LINE_ID, ORDER_LINE_ID and SHIPPING_ORDER_ID. The line ids are nullable
 * decimals, while PRIORITY is a string.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ManufactureRequiredDTO
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public string MANUFACTURE_REQUIRED_FROM_SC { get; set; }
        public string MANUFACTURE_REQUIRED_ID { get; set; }
        public string MANUFACTURE_REQUIRED_TYPE_SC { get; set; }
        public string MANUFACTURE_STANDARD_PROCESSES { get; set; }
        public decimal? OMS_LINE_ID { get; set; }
        public string OMS_ORDER_ID { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PRIORITY { get; set; }
        public decimal? REQUIREMENT_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
    }
}
