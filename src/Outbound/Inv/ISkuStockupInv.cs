/*
 * Sku-level stockup quantities keyed by sku id and a unique key string. Init takes trace fields,
 * an owner and sku ids; AddRange takes shipping or production stockup rows, SetInvs takes
 * inventory, and reads go through GetStockupQty and HasStockupQty.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.Service.Outbound.Inv
{
    /// <summary>
    /// Sku 级别 备货库存 类
    /// </summary>
    public interface ISkuStockupInv
    {
        string[] UniqueKeyFields { get; }

        string[] LotKeyFields { get; }

        void Init(List<string> traceFields, string ownerId, List<string> skuIds);

        decimal GetStockupQty(string skuId, string uniqueKey);

        /// <summary>
        /// 是否存在备货数量
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="uniqueKey"></param>
        /// <returns></returns>
        bool HasStockupQty(string skuId, string uniqueKey);

        void AddRange(List<shipping_stockup_detail> stockups);

        /// <summary>
        /// The compiler chooses between the AddRange overloads by the list's element type, so each
        /// stockup row type has its own entry point.
        /// </summary>
        void AddRange(List<production_stockup_detail> stockups);

        void SetInvs(List<vinventory> invs);

        /// <summary>
        /// 重置库存原始数据
        /// </summary>
        void ResetInvOrignalQty();
    }
}
