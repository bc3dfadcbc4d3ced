/*
 * Carries a single value, the LPN id of a customer.
 */
namespace SCM.WMS7.DTO.Query
{
    public class CustomerLpnDTO
    {
        public string LPN_ID { get; set; }
    }
}
