using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// Loads SKU replenishment settings for one owner.
    /// </summary>
    public interface ISkuReplenishmentFillData
    {
        void Fill(string ownerId, List<sku_replenishment> skuReps);

        /// <summary>
        /// Sets whether standard replenishment entries are filtered out.
        /// </summary>
        void SetIsFilterStdReplenishment(bool isFilterStdReplenishment);
    }
}
