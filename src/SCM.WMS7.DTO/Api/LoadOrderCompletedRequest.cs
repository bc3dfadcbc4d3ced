/*
 * Driver name and telephone, VinNumber and a nullable total net weight.
 */
namespace SCM.WMS7.DTO.Api
{
    public class LoadOrderCompletedRequest
    {
        public string DriverName { get; set; }
        public string DriverTel { get; set; }
        public decimal? TotalNetWgt { get; set; }
        public string VinNumber { get; set; }
    }
}
