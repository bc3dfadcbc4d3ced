using System.Threading.Tasks;
using SCM.WMS7.DTO.Enum;
namespace SCM.Contract.WMS7.Service
{
    /// <summary>
    /// Inventory transactions sent through the message queue.
    /// </summary>
    public interface IInventoryTransactionMq
    {
        /// <summary>
        /// Sends the SKUs' fixed-location adjustment made by the given putaway task line; the returned task
        /// sends it when started.
        /// </summary>
        Task LocAdjust(B2BSkuLoc[] skuLocs, decimal ptLineId, LpnLocation lpnLocation, SetLocTypeOperate operate);
    }
}
