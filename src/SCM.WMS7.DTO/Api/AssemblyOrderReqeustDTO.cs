namespace SCM.WMS7.DTO.Api
{
    public class AssemblyOrderReqeustDTO
    {
        public string RECEIVED_LIST { get; set; }
    }
}
