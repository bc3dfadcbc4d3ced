/*
 * Method holds the method names passed to GetData. GetTransportNosRequest is the shape of the
 * configured request JSON, and GetWayBillForSPSP also reads it for the vendor, order and carrier
 * of the label request.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public static class Method
    {
        public static readonly string GetTransportNos = "getTransportNos";
        public static readonly string GetPrintTemplate = "getPrintTemplate";
        public static readonly string RefreshToken = "refreshToken";
    }

    public class GetTransportNosRequest
    {
        public int vendor_id { get; set; }
        public string order_sn { get; set; }
        public string carrier_code { get; set; }
        public int limit { get; set; }
        public List<string> packages { get; set; }
        /// <summary>
        /// 母运单号
        /// </summary>
        public string master_transport_no { get; set; }
    }
}
