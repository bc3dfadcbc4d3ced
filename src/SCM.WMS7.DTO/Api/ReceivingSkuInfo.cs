namespace SCM.WMS7.DTO.Api
{
    public class ReceivingSkuInfo
    {
    }
}
