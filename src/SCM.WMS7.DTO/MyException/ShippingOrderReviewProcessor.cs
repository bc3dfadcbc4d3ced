/*
 * Holds a processing result, the processed data and any exception, all as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.MyException
{
    public class ShippingOrderReviewProcessor
    {
        public string Exception { get; set; }
        public string ProcessResult { get; set; }
        public string ProcessedData { get; set; }
    }
}
