/*
 * Contract types for a print command: an envelope with cmd, requestID, version and the task, a
 * logo flag, and a sender address with contact. Only DouYinPrintData carries [DataContract]; the
 * other classes mark members with DataMember names equal to their property names.
 */
using System.Runtime.Serialization;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    [DataContract]
    public class DouYinPrintData
    {
        [DataMember(Name = "cmd")]
        public string cmd { get; set; }
        [DataMember(Name = "requestID")]
        public string requestID { get; set; }
        [DataMember(Name = "version")]
        public string version { get; set; }

        /// <summary>
        /// Task type is the nested PrintTask of ThreeCarrierInterfaceAPIProxy, so this envelope
        /// reuses that proxy's task shape.
        /// </summary>
        [DataMember(Name = "task")]
        public ThreeCarrierInterfaceAPIProxy.PrintTask task { get; set; }
    }

    public class PrintConfig
    {
        [DataMember(Name = "printlogo")]
        public bool printlogo { get; set; }
    }

    public class PrintAddData
    {
        [DataMember(Name = "senderInfo")]
        public PrintSenderInfo senderInfo { get; set; }
    }

    public class PrintSenderInfo
    {
        [DataMember(Name = "address")]
        public PrintAddress address { get; set; }
    }

    public class PrintAddress
    {
        [DataMember(Name = "cityName")]
        public string cityName { get; set; }
        [DataMember(Name = "countryCode")]
        public string countryCode { get; set; }
        [DataMember(Name = "detailAddress")]
        public string detailAddress { get; set; }
        [DataMember(Name = "districtName")]
        public string districtName { get; set; }
        [DataMember(Name = "provinceName")]
        public string provinceName { get; set; }
        /// <summary>
        /// Contact sits inside the address, so the mobile and name are reached through
        /// senderInfo.address.contact.
        /// </summary>
        [DataMember(Name = "contact")]
        public PrintContact contact { get; set; }
    }

    public class PrintContact
    {
        [DataMember(Name = "mobile")]
        public string mobile { get; set; }

        [DataMember(Name = "name")]
        public string name { get; set; }
    }
}
