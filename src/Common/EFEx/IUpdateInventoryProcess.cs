/*
 * UpdateInventory takes an SP_INVENTORY_EXECUTE data object and returns nothing.
 */
using SCM.WMS7.DTO.Proc;

namespace SCM.WMS7.Service.Common.EFEx
{
    public interface IUpdateInventoryProcess
    {
        /// <summary>
        /// 更新库存
        /// </summary>
        void UpdateInventory(SP_INVENTORY_EXECUTE procData);
    }
}
