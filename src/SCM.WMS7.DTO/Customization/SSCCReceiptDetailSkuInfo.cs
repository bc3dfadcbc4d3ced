namespace SCM.WMS7.DTO.Customization
{
    public class SSCCReceiptDetailSkuInfo
    {
    }
}
