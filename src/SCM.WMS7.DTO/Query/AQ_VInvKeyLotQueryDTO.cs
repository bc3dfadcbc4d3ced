namespace SCM.WMS7.DTO.Query
{
    public class AQ_VInvKeyLotQueryDTO
    {
    }
}
