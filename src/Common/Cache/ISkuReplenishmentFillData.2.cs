using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Common;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    //库存补货过滤
    public interface ISkuReplenishmentFillData
    {
        /// <summary>
        /// 合并货主,商品,来源仓库 ,目标仓库，补货线顺序 显示（合并相同的数据）情况：
        /// 1、当来源仓库为货主仓库时，合并货主，商品，来源仓库（数量累计） ，目标仓库和补货行合并，会显示多条数据
        /// 2、 当来源仓库为共享仓，合并货主，商品，来源仓库（数量累计）和目标仓会合并，补货行会显示多条数据
        /// 3、  当来源仓库为共享仓，而目标仓库不为共享仓时，货主+sku+目标仓库相同，来源仓库不同,来源仓库代拣量累计，显示多条数据（将相同仓库下的多条sku补货数据进行累计）
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuReps"></param>
        void Fill(string ownerId, List<sku_replenishment> skuReps);

        /// <summary>
        /// 根据补货校验，是否过滤出可补货的sku
        /// </summary>
        void SetIsFilterStdReplenishment(bool isFilterStdReplenishment);
    }
}
