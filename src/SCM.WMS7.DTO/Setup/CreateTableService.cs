namespace SCM.WMS7.DTO.Setup
{
    /// <summary>
    /// The tables kept per shipping order (ICreateTableService, which OutboundInfoService.BatchDeleteAll is handed after
    /// an allocation is cancelled): the tree makes no such table and the interface declares no member, so there is
    /// nothing to keep or drop.
    /// </summary>
    public class CreateTableService : ICreateTableService
    {
    }
}
