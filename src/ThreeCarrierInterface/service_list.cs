/*
 * Pairs a service code with its value, both as strings.
 */
namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public class service_list
    {
        public string service_code { get; set; }
        public string service_value { get; set; }
    }
}
