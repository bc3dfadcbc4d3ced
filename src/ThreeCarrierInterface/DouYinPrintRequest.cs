/*
 * Request listing the waybills to print, each identified by a logistics code and a tracking
 * number, under the key waybill_applies.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    [DataContract]
    public class DouYinPrintRequest
    {
        [DataMember(Name = "waybill_applies")]
        public List<waybill_applies> waybill_applies { get; set; }
    }

    public class waybill_applies
    {
        public string logistics_code { get; set; }
        
        public string track_no { get; set; }
    }
}
