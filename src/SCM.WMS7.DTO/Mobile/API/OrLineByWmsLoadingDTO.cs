namespace SCM.WMS7.DTO.Mobile.API
{
    public class OrLineByWmsLoadingDTO
    {
    }
}
