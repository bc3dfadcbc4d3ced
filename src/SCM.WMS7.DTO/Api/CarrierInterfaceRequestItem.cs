/*
 * Gives one party's name, phones and address for a carrier request. Sender and Receiver share this
 * shape, and all fields are strings, so post codes keep leading zeros.
 */
namespace SCM.WMS7.DTO.Api
{
    public class CarrierInterfaceRequestItem
    {
        public string Address { get; set; }
        public string CityName { get; set; }
        public string ExpAreaName { get; set; }
        public string Mobile { get; set; }
        public string Name { get; set; }
        public string PostCode { get; set; }
        public string ProvinceName { get; set; }
        public string Tel { get; set; }
    }
}
