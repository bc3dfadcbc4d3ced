/*
 * Waybill-number response that can carry successful ebill_infos and failed err_infos in the same
 * reply. Both kinds of entry carry order_id, pack_id and order_channel, so a failure can be tied
 * to the same order and package as a success.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    [DataContract]
    public class DouYinWayBillNoResponse
    {
        [DataMember(Name = "ebill_infos")]
        public List<ebill_infos> ebill_infos { get; set; }

        [DataMember(Name = "err_infos")]
        public List<err_infos> err_infos { get; set; }
    }

    public class ebill_infos
    {
        public string order_id { get; set; }

        public string pack_id { get; set; }

        public string track_no { get; set; }

        public string sort_code { get; set; }

        public string package_center_code { get; set; }

        public string package_center_name { get; set; }

        public string short_address_code { get; set; }

        public string short_address_name { get; set; }

        public string extra_resp { get; set; }

        /// <summary>
        /// A single string, not a list, unlike the list-typed sub-waybill fields of the other
        /// carrier's types.
        /// </summary>
        public string sub_waybill_codes { get; set; }

        public string order_channel { get; set; }
    }

    /// <summary>
    /// Shared by DouYinWayBillNoResponse and DouYinPrintResponse, with err_code and err_msg as
    /// strings.
    /// </summary>
    public class err_infos
    {
        public string order_id { get; set; }
        public string pack_id { get; set; }
        public string err_code { get; set; }
        public string err_msg { get; set; }
        public string order_channel { get; set; }
    }
}
