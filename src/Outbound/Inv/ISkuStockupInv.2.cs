using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.Inv
{
    /// <summary>
    /// SKU备货库存
    /// </summary>
    public interface ISkuStockupInv
    {
        /// <summary>
        /// 分配批次作为批次键字段
        /// </summary>
        string[] UniqueKeyFields { get; }

        /// <summary>
        /// 出库预约库存作为批次键字段
        /// </summary>
        string[] LotKeyFields { get; }


        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="traceFields">追踪字段</param>
        /// <param name="ownerId">货主Id</param>
        /// <param name="skuIds">SKU集合</param>
        void Init(List<string> traceFields, string ownerId, List<string> skuIds);

        /// <summary>
        /// 获取SKU明细中的数量
        /// </summary>
        /// <param name="uniqueKey">唯一键</param>
        decimal GetStockupQty(string skuId, string uniqueKey);

        /// <summary>
        /// 是否有备货数量
        /// </summary>
        /// <param name="uniqueKey">唯一键</param>
        bool HasStockupQty(string skuId, string uniqueKey);

        /// <summary>
        /// 追加出库预约库存
        /// </summary>
        void AddRange(List<shipping_stockup_detail> stockups);

        /// <summary>
        /// 追加生产备料库存
        /// </summary>
        void AddRange(List<production_stockup_detail> stockups);

        /// <summary>
        /// 设置库存
        /// </summary>
        void SetInvs(List<vinventory> invs);


        /// <summary>
        /// 重置库存原始数量
        /// </summary>
        void ResetInvOrignalQty();
    }
}
