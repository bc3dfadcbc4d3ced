/*
 * Updates inventory from a single inventory-execute procedure data object.
 */
using SCM.WMS7.DTO.Proc;

namespace SCM.WMS7.Service.Common.EFEx
{
    public interface IUpdateInventoryProcess
    {
        void UpdateInventory(SP_INVENTORY_EXECUTE procData);
    }
}
