/*
 * Registers with CacheSysSetting the system setting IDs each warehouse step needs for an owner.
 * The IDs come from fixed tables keyed by receipt step or order status.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Cache;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 缓存系统配置扩展
    /// </summary>
    public static class CacheSysSettingExtensions
    {
        /// <summary>
        /// Setting IDs for the receiving step, looked up by ReceiptStep.Receiving.
        /// </summary>
        private static readonly Dictionary<int, string[]> InboundSysIds = new Dictionary<int, string[]>()
        {
            { ReceiptStep.Receiving, new string[] {
                 "SYS-10007", "SYS-10030", "SYS-10011", "SYS-10018", "SYS-10047"
             } },
        };

        /// <summary>
        /// Outbound tables keyed by order status; Allocated and Picked both list SYS-10010.
        /// </summary>
        private static readonly Dictionary<int, string[]> OutboundSysIds = new Dictionary<int, string[]>()
        {
            { OrderStatus.Allocated, new string[] {
                 "SYS-10010"
             } },
            { OrderStatus.Picked, new string[] {
                 "SYS-10010",
             } },
        };

        /// <summary>
        /// 缓存入库系统配置
        /// </summary>
        public static void CacheReceivingSetting(this CacheSysSetting sysSetting, string ownerId)
        {
            sysSetting.Register(ownerId, InboundSysIds[ReceiptStep.Receiving]);
        }

        /// <summary>
        /// 缓存分配系统配置
        /// </summary>
        public static void CacheAllocationSetting(this CacheSysSetting sysSetting, string ownerId)
        {
            sysSetting.Register(ownerId, OutboundSysIds[OrderStatus.Allocated]);
        }

        /// <summary>
        /// 缓存拣货系统配置
        /// </summary>
        public static void CachePickSetting(this CacheSysSetting sysSetting, string ownerId)
        {
            sysSetting.Register(ownerId, OutboundSysIds[OrderStatus.Picked]);
        }

        /// <summary>
        /// 缓存出库验收系统配置
        /// </summary>
        public static void CacheDistributeConfirmSetting(this CacheSysSetting sysSetting, string ownerId, params string[] extendSysIds)
        {
            // Merges the receiving, allocation and pick IDs plus any extras. Distinct drops the
            // shared entry, so with no extras the 5 + 1 + 1 = 7 IDs register as 6.
            List<string> ids = new List<string>(InboundSysIds[ReceiptStep.Receiving]);
            ids.AddRange(OutboundSysIds[OrderStatus.Allocated]);
            ids.AddRange(OutboundSysIds[OrderStatus.Picked]);
            if (extendSysIds.Length != 0)
            {
                ids.AddRange(extendSysIds);
            }
            sysSetting.Register(ownerId, ids.Distinct().ToArray());
        }
    }
}
