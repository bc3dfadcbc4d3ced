namespace SCM.WMS7.DTO.Api
{
    public class LoadOrderCompletedRequest
    {
        public string DriverName { get; set; }
        public string DriverTel { get; set; }
        public string TotalNetWgt { get; set; }
        public string VinNumber { get; set; }
    }
}
