namespace SCM.WMS7.DTO.Api.DBill
{
    public class UdfDisplayForQueryEx
    {
    }
}
