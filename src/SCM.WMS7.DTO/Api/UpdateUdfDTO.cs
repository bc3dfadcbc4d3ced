/*
 * Identifies an order line by OrderId, LineId and SKU_ID, and carries new string values for UDF16
 * and UDF26.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class UpdateUdfDTO
    {
        public decimal? LineId { get; set; }
        public string OrderId { get; set; }
        public string SKU_ID { get; set; }
        public string UDF16 { get; set; }
        public string UDF26 { get; set; }
    }
}
