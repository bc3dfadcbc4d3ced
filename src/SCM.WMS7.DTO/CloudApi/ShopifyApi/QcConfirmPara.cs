namespace SCM.WMS7.DTO.CloudApi.ShopifyApi
{
    public class QcConfirmPara
    {
    }
}
