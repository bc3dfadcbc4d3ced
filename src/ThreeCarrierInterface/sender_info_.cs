/*
 * Sender of a shipment: an address split into country code, province, city, district, street and
 * detail, plus a contact with name, phone and mobile. Only sender_info carries [DataContract]; its
 * two members map to the keys address and contact.
 */
using System.Runtime.Serialization;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    [DataContract]
    public class sender_info
    {
        [DataMember(Name = "address")]
        public address address { get; set; }

        [DataMember(Name = "contact")]
        public contact contact { get; set; }
    }

    public class address
    {
        public string country_code { get; set; }
        public string province_name { get; set; }
        public string city_name { get; set; }
        public string district_name { get; set; }
        public string street_name { get; set; }
        public string detail_address { get; set; }    

    }

    public class contact
    {
        public string name { get; set; }
        public string phone { get; set; }
        public string mobile { get; set; }
    }
}
