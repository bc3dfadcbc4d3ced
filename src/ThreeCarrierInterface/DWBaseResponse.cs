/*
 * JSON response shapes for the carrier: a shared code and msg, plus the waybill-number payload.
 * CarrierApi_DW.ParseWebResponse treats code 200 with a non-empty logistics_no as success.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public class DWBaseResponse
    {
        public int code { get; set; }

        public string msg { get; set; }
    }

    public class DWWaybillNoResponse: DWBaseResponse
    {
        public dw_waybillno_response data { get; set; }
    }

    public class dw_waybillno_response
    {
        public string logistics_code { get; set; }

        /// <summary>
        /// 运单号
        /// </summary>
        public string logistics_no { get; set; }

        public List<string> sub_logistic_no_list { get; set; }
    }
}
