namespace SCM.WMS7.Service.Inv.InventoryService
{
    public class BatchResults
    {
    }
}
