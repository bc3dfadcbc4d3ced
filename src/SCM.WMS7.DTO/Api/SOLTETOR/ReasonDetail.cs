namespace SCM.WMS7.DTO.Api.SOLTETOR
{
    public class ReasonDetail
    {
    }
}
