/*
 * Checks receiving rows against the SKU's vendor validity-period records, and falls back to a
 * wrapped ReceivingStrategyShelfLife check. The rule, rows and SKU data set on this strategy are
 * also set on the wrapped instance. Its IsIncludeStrategy claims the standalone shelf-life
 * strategy, so the builder drops that one. Check needs a produce date on every row; otherwise only
 * the shelf-life check runs. Active type "1" vendor records must accept the dates. Valid type "2"
 * records let the rows pass. Any other case runs the shelf-life check, and its failure code is
 * changed to "IN000002".
 */
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.SkuManage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    /// <summary>
    /// 有效期验证
    /// </summary>
    public class ReceivingStrategyValidityShelfLife : ReceivingStrategyValidation
    {
        public ReceivingStrategyValidityShelfLife(IWmsWorkContext unity) : base(unity)
        {
            this.skuVendorService = unity.Resolve<SkuVendorService>();
            // The shelf-life check it hands the rows, rule and SKU data on to.
            this.shelfLiftValidation = unity.Resolve<ReceivingStrategyShelfLife>();
        }

        ReceivingStrategyShelfLife shelfLiftValidation;
        SkuVendorService skuVendorService;

        public override SCM.WMS7.DTO.Enum.ReceivingStrategy Strategy => SCM.WMS7.DTO.Enum.ReceivingStrategy.ValidityShelfLife;

        public override void SetHistory(List<receipt_detail_history> data)
        {
            base.SetHistory(data);
            shelfLiftValidation.SetHistory(data);
        }
        public override void SetRule(validation_in_rule_detail rule)
        {
            base.SetRule(rule);
            shelfLiftValidation.SetRule(rule);
        }

        public override void SetRelatedData(sku sku = null, sku_rule skuRule = null)
        {
            base.SetRelatedData(sku, skuRule);
            shelfLiftValidation.SetRelatedData(sku, skuRule);
        }

        /// <summary>
        /// 是否包含收货的保质期验证。
        /// </summary>
        /// <param name="strategy"></param>
        /// <returns></returns>
        public override bool IsIncludeStrategy(ReceivingStrategyValidation strategy)
        {
            // Compares by strategy value (ShelfLifeCheck), so any instance of that strategy is
            // claimed.
            return strategy.Strategy == shelfLiftValidation.Strategy;
        }

        public override void Check()
        {
            //先简易校验确保都有保质期
            if (!IsValid())
            {
                // Without produce dates the vendor checks are skipped, and shelf-life failures
                // keep their own code.
                shelfLiftValidation.Check();
                return;
            }
            // Value is safe here because IsValid has confirmed that every row has a produce date.
            var dates = Data.Select(n => n.PRODUCE_DATE.Value).ToList();
            // Kept in a variable because the same object is changed to "2" before the second
            // search.
            var conditionItem = new ConditionItem()
            {
                Field = nameof(sku_vendor.VALIDITY_PERIOD_TYPE),
                Value = "1"
            };
            // Matches active vendor records for the first row's owner and SKU whose validity date
            // is today (DateTime.Now.Date) or later.
            var para = CommonMethod.BuildSearchParameters(999, conditionItem,
                 new ConditionItem()
                 {
                     Field = nameof(sku_vendor.OWNER_ID),
                     Value = FirstData.OWNER_ID
                 }
                 , new ConditionItem()
                 {
                     Field = nameof(sku_vendor.SKU_ID),
                     Value = FirstData.SKU_ID
                 },
                 new ConditionItem()
                 {
                     Field = nameof(sku_vendor.IS_ACTIVE),
                     Value = "Y"
                 },
                 new ConditionItem()
                 {
                     Field = nameof(sku_vendor.VALIDITY_PERIOD_DATE),
                     Method = QueryMethod.GreaterOrEqual,
                     Value = DateTime.Now.Date
                 });
            var vendors = skuVendorService.Search(para);
            // When type "1" records exist and do not accept the dates, receiving fails with code
            // "IN000001".
            if (vendors.Count > 0 && !skuVendorService.IsVaild(vendors, dates, true))
            {
                throw new BusinessException(C.R("ReceivingStrategy_000009"), "IN000001");
            }
            // Changes the validity-period-type condition object to "2" before searching with para
            // again.
            conditionItem.Value = "2";
            vendors = skuVendorService.Search(para);
            // Accepted type "2" records end the check and skip the shelf-life check.
            if (vendors.Count > 0 && skuVendorService.IsVaild(vendors, dates, false))
            {
                return;
            }
            try
            {
                shelfLiftValidation.Check();
            }
            catch (BusinessException ex)
            {
                // Replaces the shelf-life code "IN000003" with "IN000002" before rethrowing.
                ex.MesssageCode = "IN000002";
                throw ex;
            }
        }

      

        /// <summary>
        /// 检查是否是有效期，有保质期的数据。
        /// </summary>
        private bool IsValid()
        {
            // An empty Data counts as valid, since no row lacks a date.
            return !Data.Any(n => !n.PRODUCE_DATE.HasValue);
        }
        private void CheckProduceDateRequired()
        {
            foreach (var shelLong in Data)
            {
                if (!shelLong.PRODUCE_DATE.HasValue)
                {
                    throw new BusinessException(C.R("ReceivingStrategy_000010"));
                }
            }
        }
    }
}
