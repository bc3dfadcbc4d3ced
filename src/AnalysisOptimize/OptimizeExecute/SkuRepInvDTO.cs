/*
 * Pairs an owner and SKU with its replenishment setting and the inventory rows at that location;
 * OptimizeExecuteProcessor builds a list of these and passes it to each order processor.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.OptimizeExecute
{
    public class SkuRepInvDTO
    {
        public string OwnerId { get; set; }

        public string SkuId { get; set; }

        /// <summary>
        /// 补货设置
        /// </summary>
        public sku_replenishment SkuRep { get; set; }

        /// <summary>
        /// 借口位置上的库存
        /// </summary>
        public List<vinventory> Invs { get; set; }
    }


}
