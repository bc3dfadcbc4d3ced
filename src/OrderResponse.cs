/*
 * Data contracts for an order-service reply: an outer envelope with status fields and a result
 * string, and a separate typed result tree. In that tree, apiResultData holds a success flag,
 * error details and msgData, which carries the order codes plus lists of waybill entries and route
 * label entries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SCM.WMS7.Service
{
    [DataContract]
    public class OrderResponse
    {
        [DataMember]
        public string apiErrorMsg { get; set; }
        [DataMember]
        public string apiResponseID { get; set; }
        [DataMember]
        public string apiResultCode { get; set; }
        /// <summary>
        /// This is a string, not the apiResultData class below, so deserializing this object alone
        /// never fills in the typed result tree.
        /// </summary>
        [DataMember]
        public string apiResultData { get; set; }
    }

    [DataContract]
    public class apiResultData
    {
        [DataMember]
        public bool success { get; set; }
        [DataMember]
        public string errorCode { get; set; }
        [DataMember]
        public string errorMsg { get; set; }
        [DataMember]
        public msgData msgData { get; set; }
    }
    [DataContract]
    public class msgData
    {
        [DataMember]
        public string orderId { get; set; }
        [DataMember]
        public string originCode { get; set; }
        [DataMember]
        public string destCode { get; set; }
        /// <summary>
        /// A member missing from the input is left at its default, so this list can be null rather
        /// than empty.
        /// </summary>
        [DataMember]
        public List<waybillNoInfoLists> waybillNoInfoList { get; set; }
        [DataMember]
        public List<routeLabelInfo> routeLabelInfo { get; set; }
    }
    [DataContract]
    public class waybillNoInfoLists
    {
        /// <summary>
        /// Being an int, this reads as 0 when the member is absent.
        /// </summary>
        [DataMember]
        public int waybillType { get; set; }
        [DataMember]
        public string waybillNo { get; set; }
    }
    [DataContract]
    public class routeLabelInfo
    {
        /// <summary>
        /// Each route label entry wraps exactly one routeLabelData object.
        /// </summary>
        [DataMember]
        public routeLabelData routeLabelData { get; set; }
    }
    [DataContract]
    public class routeLabelData
    {
        [DataMember]
        public string destRouteLabel { get; set; }
        [DataMember]
        public string codingMapping { get; set; }
        [DataMember]
        public string proName { get; set; }
        [DataMember]
        public string twoDimensionCode { get; set; }
        [DataMember]
        public string codingMappingOut { get; set; }
        [DataMember]
        public string proCode { get; set; }
    }
}
