/*
 * Address with country code, province, city, district, street and detail fields, the same set as
 * the address class.
 */
namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public class pod_model_address
    {
        public string country_code { get; set; }
        public string province_name { get; set; }
        public string city_name { get; set; }
        public string district_name { get; set; }
        public string street_name { get; set; }
        public string detail_address { get; set; }
    }
}
