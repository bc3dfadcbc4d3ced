/*
 * Data shapes for the getPrintTemplate call. GetOrderLabelRequest carries the vendor, a list of
 * PrintDetail entries and the template type, and OrderLabel is one entry of the returned result
 * list. Property names are serialized as written, so they must match the API's field names.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public class GetOrderLabelRequest
    {
        public int vendor_id { get; set; }
        public List<PrintDetail> print_details { get; set; }
        public string template_type { get; set; }
    }

    public class PrintDetail
    {
        public string order_sn { get; set; }
        public string transport_no { get; set; }
        public int box_no { get; set; }
        public string carrier_code { get; set; }
        public int total_package { get; set; }
        public List<string> goods_info { get; set; }
        /// <summary>
        /// Left null by GetWayBillForSPSP, which fills only the order, transport, carrier, box and
        /// goods fields.
        /// </summary>
        public string delivery_warehouse_code { get; set; }
    }

    public class OrderLabel
    {
        public string order_sn { get; set; }
        public string transport_no { get; set; }
        public string carrier_code { get; set; }
        public int box_no { get; set; }
        public int total_package { get; set; }
        public string order_label { get; set; }
    }
}
