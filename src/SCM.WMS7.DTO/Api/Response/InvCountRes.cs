namespace SCM.WMS7.DTO.Api.Response
{
    public class InvCountRes
    {
    }
}
