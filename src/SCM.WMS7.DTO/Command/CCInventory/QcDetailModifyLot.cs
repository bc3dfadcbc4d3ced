namespace SCM.WMS7.DTO.Command.CCInventory
{
    public class QcDetailModifyLot
    {
    }
}
