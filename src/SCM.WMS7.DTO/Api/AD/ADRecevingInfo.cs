namespace SCM.WMS7.DTO.Api.AD
{
    public class ADRecevingInfo
    {
    }
}
