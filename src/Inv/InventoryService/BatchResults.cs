namespace SCM.WMS7.Service.Inv.InventoryService
{
    /// <summary>The answer of the OMS to a batch request: one result per id (SCM.Message.DTO.BatchResult).</summary>
    public class BatchResults : SCM.Message.DTO.BatchResult
    {
    }
}
