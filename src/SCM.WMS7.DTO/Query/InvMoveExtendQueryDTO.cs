namespace SCM.WMS7.DTO.Query
{
    public class InvMoveExtendQueryDTO
    {
    }
}
