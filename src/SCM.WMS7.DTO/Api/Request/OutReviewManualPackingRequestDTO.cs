/*
 * Carries one manual packing step of outbound review: carton number and type, the order, a
 * nullable review quantity, and serial numbers as a single value, a text field and a list.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Request
{
    public class OutReviewManualPackingRequestDTO
    {
        public string CartonNo { get; set; }
        public string CartonType { get; set; }
        public OutReviewOrderIdInfo OrderIdInfo { get; set; }
        public decimal? ReviewQty { get; set; }
        public string SerialNo { get; set; }
        public string SerialNoInfos { get; set; }
        public List<string> SerialNos { get; set; }
    }
}
