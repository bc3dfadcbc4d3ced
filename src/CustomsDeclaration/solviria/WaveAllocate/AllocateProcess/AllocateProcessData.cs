/*
 * Holds one SKU's allocation state for a wave order line. This covers the production date, area,
 * customer, candidate inventory rows, the order distribution entry, the quantity and a completion
 * flag. It has no behaviour; callers fill and read its properties.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.BuiltInSetting;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Outbound.Wave;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess
{
    /// <summary>
    /// Qty and IsDistributedCompleted are independent settable values. Nothing in this class ties
    /// the flag to the quantity, so callers must keep them consistent.
    /// </summary>
    public class AllocateProcessData
    {
        /// <summary>
        /// 生产日期
        /// </summary>
        public DateTime ProductDate { get; set; }

        /// <summary>
        /// 商品id
        /// </summary>
        public string SkuId { get; set; }

        /// <summary>
        /// 库区id
        /// </summary>
        public string AreaId { get; set; }

        /// <summary>
        /// 客户
        /// </summary>
        public string CustomerId { get; set; }

        /// <summary>
        /// 商品在各库区库存
        /// </summary>
        public List<vinventory> Invs { get; set; }

        /// <summary>
        /// 波次订单信息
        /// </summary>
        public WaveOrderDistributeInfo WaveOrderDistributeInfo { get; set; }

        /// <summary>
        /// 商品数量
        /// </summary>
        public decimal Qty { get; set; }

        /// <summary>
        /// 是否分配完成
        /// </summary>
        public bool IsDistributedCompleted { get; set; }
    }
}
