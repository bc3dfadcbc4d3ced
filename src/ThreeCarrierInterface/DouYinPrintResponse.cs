/*
 * Print response that can hold per-waybill entries and errors together. Each waybill_infos entry
 * ties print_data and its sign to an order_id and a track_no. Errors reuse the err_infos type from
 * the waybill-number response, beside a single printparams string.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    [DataContract]
    public class DouYinPrintResponse
    {
        [DataMember(Name = "waybill_infos")]
        public List<waybill_infos> waybill_infos { get; set; }

        [DataMember(Name = "err_infos")]
        public List<err_infos> err_infos { get; set; }

        [DataMember(Name = "printparams")]
        public string printparams { get; set; }
    }

    public class waybill_infos
    {
        public string order_id { get; set; }

        public string print_data { get; set; }

        public string track_no { get; set; }

        public string sign { get; set; }
    }
}
