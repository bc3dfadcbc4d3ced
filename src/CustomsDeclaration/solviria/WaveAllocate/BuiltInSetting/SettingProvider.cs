/*
 * Supplies the per-SKU and per-order settings used by allocation. The first is how many days of
 * production dates one area pick may span. The second is how old stock may be for a shipping
 * order. The day span comes from the owner's SKU rule: promoted SKUs get no limit, SKUs with an
 * ABC class read their limit from a system code setting, and all others get no limit. The
 * shelf-life days come from a user field on the shipping order and feed ToEarliestProductDate and
 * IsProductDateValid.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using System;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.BuiltInSetting
{
    /// <summary>
    /// 配置提供
    /// </summary>
    public class SettingProvider
    {
        CacheOwnerInfo ownerInfo;
        CacheShippingOrderRelatedData orderRelatedData;
        SysCodeSetting sysCodeSetting;

        public SettingProvider(Quantum.Framework.IWmsWorkContext unity, CacheOwnerInfo ownerInfo, CacheShippingOrderRelatedData orderRelatedData)
        {
            this.ownerInfo = ownerInfo;
            this.orderRelatedData = orderRelatedData;
            sysCodeSetting = new SysCodeSetting(unity);
        }

        /// <summary>
        /// 最大可拣选生产日期限制(供销售主推的商品使用)
        /// </summary>
        public int MaxAreaProductDateLimit
        {
            get { return int.MaxValue; }
        }

        /// <summary>
        /// 是否销售主推商品
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public bool IsSalePromptionSku(string ownerId, string skuId)
        {
            var skuRule = ownerInfo.GetSkuRule(ownerId, skuId);
            // A missing rule yields false, and only the exact value "Y" counts as promoted.
            return skuRule?.IS_SALE_PROMPTION == "Y";
        }

        /// <summary>
        /// 获取可拣选生产日期限制(天)
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public int GetAreaProductDateLimit(string ownerId, string skuId)
        {
            //是否销售主推
            if (IsSalePromptionSku(ownerId, skuId))
            {
                return MaxAreaProductDateLimit;
            }

            var skuRule = ownerInfo.GetSkuRule(ownerId, skuId);
            // int.MaxValue as the default means the production-date range check never trims any
            // dates.
            var result = MaxAreaProductDateLimit;

            //是否配置ABC
            if (!string.IsNullOrWhiteSpace(skuRule?.ABC))
            {
                var abcKey = skuRule?.ABC;
                sysCodeSetting.SetType("SkuABC");
                // The ABC class is the lookup key under the SkuABC code type, and SCD_UDF1 holds
                // the day count. An empty field keeps the unlimited default, while a non-numeric
                // one makes int.Parse throw.
                var selectDay = sysCodeSetting.GetDetail(abcKey).SCD_UDF1;
                if (!string.IsNullOrEmpty(selectDay))
                {
                    result = int.Parse(selectDay);
                }
            }

            return result;
        }

        /// <summary>
        /// 最早生产日期
        /// </summary>
        /// <param name="productDateValidDays">效期天数</param>
        /// <returns></returns>
        public DateTime ToEarliestProductDate(int productDateValidDays)
        {
            if (productDateValidDays != 0)
            {
                // Subtracting one makes the result the oldest date that IsProductDateValid still
                // accepts. For example, with 30 days the result is today minus 29 days; its age is
                // 29, and 30 > 29. A value of zero gives today.
                productDateValidDays--;
            }

            var day = DateTime.Now;
            day = day.Date;
            return day.AddDays(-productDateValidDays);
        }

        /// <summary>
        /// 出货订单生产日期是否可出
        /// </summary>
        /// <param name="productDate"></param>
        /// <param name="productDateValidDays"></param>
        /// <returns></returns>
        public bool IsProductDateValid(DateTime productDate, int productDateValidDays)
        {
            int days = (DateTime.Now.Date - productDate.Date).Days;

            // A date is valid while its age in whole days is below the limit. A limit of 0 rejects
            // any date that is not in the future.
            return productDateValidDays > days;
        }

        /// <summary>
        /// 获取保质期天数
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        public int GetProductDateValidDays(string shippingOrderId)
        {
            if (string.IsNullOrEmpty(shippingOrderId))
            {
                return 0;
            }

            orderRelatedData.Register(shippingOrderId);
            // The order is registered before its user fields are read. A missing or non-integer
            // SO_UDF10 gives 0.
            string validDays = orderRelatedData.GetUdf()?.SO_UDF10;
            int intValue = 0;
            if (string.IsNullOrEmpty(validDays) || !int.TryParse(validDays, out intValue))
            {
                return 0;
            }

            return intValue;
        }
    }
}
