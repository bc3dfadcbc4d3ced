namespace SCM.WMS7.DTO.Api.Mitano
{
    public class WcsResult
    {
    }
}
