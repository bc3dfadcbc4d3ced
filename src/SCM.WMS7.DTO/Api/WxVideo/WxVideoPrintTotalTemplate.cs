namespace SCM.WMS7.DTO.Api.WxVideo
{
    public class WxVideoPrintTotalTemplate
    {
    }
}
