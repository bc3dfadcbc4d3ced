namespace SCM.Contract.WMS7.Service
{
    /// <summary>
    /// Inventory transactions sent through the message queue.
    /// </summary>
    public interface IInventoryTransactionMq
    {
    }
}
