using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class BillingRentQueryDTO
    {
        public string RENT_ID { get; set; }
        public List<BillingRentDetailQueryDTO> RentDetails { get; set; }
    }
}
