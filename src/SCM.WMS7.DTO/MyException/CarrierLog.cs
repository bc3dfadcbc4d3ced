/*
 * A carrier process log entry: the process name, nodes, the shipping order ids involved and a
 * nullable start time.
 */
using System;
namespace SCM.WMS7.DTO.MyException
{
    public class CarrierLog
    {
        public string CarrierProcess { get; set; }
        public string Nodes { get; set; }
        public string[] ShippingOrderId { get; set; }
        public DateTime? StartTime { get; set; }
    }
}
