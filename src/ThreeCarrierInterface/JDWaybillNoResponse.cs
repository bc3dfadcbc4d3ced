/*
 * Shapes of the waybill-number reply that ParseWebResponse reads. Success needs statusCode 0 and
 * an error_response that is absent or has code "0". The first entry of data.waybillCodeList
 * becomes the result, and zh_desc, when present, replaces statusMessage. EwPrintDataInfosItem is
 * the element type of JDPrintRequest.wayBillInfos.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public class JDWaybillNoResponse
    {
        public int statusCode { get; set; }
        public string statusMessage { get; set; }

        public WaybillResultDTO data { get; set; }
        public jd_error_response error_response { get; set; }

    }
    public class jd_error_response
    {
        public string code { get; set; }
        public string zh_desc { get; set; }
        public string en_desc { get; set; }
    }
    public class WaybillResultDTO
    {
        public List<string> waybillCodeList { get; set; }
        public string platformOrderNo { get; set; }
    }

    public class EwPrintDataInfosItem
    {
        public string popFlag { get; set; }

        public string orderNo { get; set; }

        public string ewPrintData { get; set; }

        public string wayBillCode { get; set; }

        public string jdWayBillCode { get; set; }
    }

    public class Parameters
    {
        public string value { get; set; }

        public string key { get; set; }
    }
}
