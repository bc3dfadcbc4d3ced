namespace SCM.WMS7.DTO.StuffingPlan
{
    /// <summary>
    /// Declares StorageAreaAndStockedDTO with no members, so an instance carries no data.
    /// </summary>
    public class StorageAreaAndStockedDTO
    {
    }
}
