using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    //初始数据
    //sku根据库存分布计算出剩余的库存分布
    //每补一条sku则更新下此sku的库位剩余库存
    public interface ISkuReplenishmentInvRelatedData
    {
        /// <summary>
        /// Init scopes the cache to one owner and SKU. The location lookups below take no SKU and
        /// answer for that pair.
        /// </summary>
        void Init(string ownerId, string skuId);

        /// <summary>
        /// 获取库位的库存
        /// </summary>
        decimal GetLocInv(string loc);

        /// <summary>
        /// 获取某种类型库位的
        /// </summary>
        Dictionary<string, decimal> GetLocInvs(string locUsage);

        /// <summary>
        /// 获取分拣库位区的库存
        /// </summary>
        Dictionary<string, decimal> GetLocInvsByLocGroup(string locGroup);
    }
}
