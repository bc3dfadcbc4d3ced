namespace SCM.WMS7.DTO.Search.InvMoveAdj
{
    public class InvQtyEntity
    {
    }
}
