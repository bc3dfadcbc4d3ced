namespace SCM.WMS7.DTO.Api.PELRIREL
{
    public class CYInvDetail
    {
    }
}
