/*
 * Works out the charge for one contract rate item when a pricing plan's quantities are split into
 * groups by group value, constraint value and time period, and turns one rate level into one
 * charge line. CalChargeByGroupDic first decides which groups are charged: all of them, those a
 * PriceMethodGroupMatchRateProcess matches, or those whose key pairs with rate details. Each
 * chosen group's quantity then goes through CaclChargeLines, which hands the work to
 * CalcChargeDetailService. The resulting lines are tagged with the group and appended to the
 * caller's chargeLines, and each decision is written to the shared busList log.
 * CalChargeByRateLevel applies the flat, tiered or base-plus-excess calculation, tax and minimum
 * charge to one BillingChargeLine.
 */
namespace SCM.WMS7.Service
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using AutoMapper;
    using Quantum.Cloud.Contract.CE;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.WebUI;
    using Quantum.Framework;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Billing;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.ApplicationService;
    using SCM.WMS7.Service.Common.Processor;
    using BillingPriceMethodGroup = SCM.WMS7.Service.Common.Processor.BillingPriceMethodGroup;
    using SCM.WMS7.Service.Common.Structs;

    /// <summary>
    /// 计费数据处理
    /// </summary>
    public partial class BillingService : BaseService, IAppService
    {
        /// <summary>
        /// 通过费率明细分组计算费用
        /// </summary>
        /// <param name="busList">业务日志</param>
        /// <param name="allRateLevels">全部费率明细</param>
        /// <param name="rateCharge">费率条目</param>
        /// <param name="priceMethodModel">计价方案</param>
        /// <param name="priceMethodGroup">计价方案分组</param>
        /// <param name="chargeLines">费用条目</param>
        /// <param name="unity">Unity</param>
        /// <returns>费用</returns>
        private decimal CalChargeByGroupDic(List<string> busList, List<billing_rate_detail> allRateLevels, v_contract_rate_charge rateCharge, BillingPriceMethodDTO priceMethodModel, List<BillingPriceMethodGroup.PriceMethodGroup> priceMethodGroup, List<BillingChargeLine> chargeLines, IWmsWorkContext unity)
        {
            // Sums the CHARGE of every line this call appends, whichever branch runs; it is logged
            // at the end and returned.
            decimal totalCharge = 0M;

            //判断当前时间是否处于首个分组的时段内
            bool isTimePeriod = priceMethodGroup.Count > 0 && (System.DateTime.Now.IsAllDayMinutePeriod(priceMethodGroup.First().TimePeriod));
            // When no constraint field is configured and the clock falls inside the first group's
            // period, every group is charged without being matched against rate details.
            if (isTimePeriod && string.IsNullOrEmpty(priceMethodModel.RATE_CONSTRAINT_FIELD))
            {
                foreach (BillingPriceMethodGroup.PriceMethodGroup group in priceMethodGroup)
                {
                    //计算总费
                    busList.Add($"{group.TimePeriod}{"BillingService_000164".R()}");
                    // group.Qty is copied into a local decimal so the by-ref decimal handling,
                    // driven by the quantity-decimals setting, never changes the group itself.
                    decimal groupQty = group.Qty;
                    ConvertChargeByDecimalDispose(priceMethodModel.DECIMAL_DISPOSE_SC, ref groupQty, UserSetting.数量小数处理);
                    //根据实际业务量计算费用
                    List<BillingChargeLine> newChargeLines = CaclChargeLines(busList, allRateLevels, rateCharge, Mapper.Map<BillingPriceMethodDTO, billing_price_method>(priceMethodModel), groupQty, unity, false);
                    // Tagging each line with the group field, group value, constraint and period
                    // lets it be traced back to the group that produced it.
                    foreach (BillingChargeLine newLine in newChargeLines)
                    {
                        newLine.BILLING_LEVEL_FILED = priceMethodModel.GROUP_FILED;
                        newLine.BILLING_LEVEL_VALUE_ID = group.Group;
                        newLine.BILLING_CONSTRAINT_FIELD = priceMethodModel.RATE_CONSTRAINT_FIELD;
                        newLine.BILLING_CONSTRAINT_VALUE = group.Constraint;
                        newLine.TIME_PERIOD = group.TimePeriod;
                    }
                    // chargeLines belongs to the caller and gathers the lines of all groups across
                    // the loop.
                    chargeLines.AddRange(newChargeLines);
                    totalCharge += newChargeLines.Sum(n => n.CHARGE);
                }
            }
            else
            {
                // Init must run before HasConstraintOrNonStringConstraintField, ExactMatch or
                // Match are read, since they work from the plan and rate levels given here.
                var matchHelper = unity.Resolve<PriceMethodGroupMatchRateProcess>();
                matchHelper.Init(priceMethodModel, allRateLevels, isTimePeriod);

                bool isHasConstraintOrString = matchHelper.HasConstraintOrNonStringConstraintField;
                // In this path each group is tried with an exact match first and a looser Match
                // only as a fallback.
                if (isHasConstraintOrString)
                {
                    foreach (BillingPriceMethodGroup.PriceMethodGroup group in priceMethodGroup)
                    {
                        var matchResult = matchHelper.ExactMatch(group);
                        if (matchResult.Count > 0)
                        {
                            // Only an exact match is logged; a group caught by the fallback Match
                            // is charged without this entry.
                            busList.Add("BillingService_000165：".R() + group.Constraint + "," + group.TimePeriod + " BillingService_000166".R());
                        }
                        else
                        {
                            matchResult = matchHelper.Match(group);
                        }
                        // The match result only decides whether the group is charged; the charge
                        // lines are still computed over the whole allRateLevels list.
                        if (matchResult.Count > 0)
                        {
                            //计算总费
                            decimal groupQty = group.Qty;
                            ConvertChargeByDecimalDispose(priceMethodModel.DECIMAL_DISPOSE_SC, ref groupQty, UserSetting.数量小数处理);
                            //根据实际业务量计算费用
                            List<BillingChargeLine> newChargeLines = CaclChargeLines(busList, allRateLevels, rateCharge, Mapper.Map<BillingPriceMethodDTO, billing_price_method>(priceMethodModel), groupQty, unity, false);
                            foreach (BillingChargeLine newLine in newChargeLines)
                            {
                                newLine.BILLING_LEVEL_FILED = priceMethodModel.GROUP_FILED;
                                newLine.BILLING_LEVEL_VALUE_ID = group.Group;
                                // The constraint field name comes from the matcher rather than
                                // from the plan's RATE_CONSTRAINT_FIELD, unlike the other
                                // branches.
                                newLine.BILLING_CONSTRAINT_FIELD = matchHelper.FirstConstraintFieldName;
                                newLine.BILLING_CONSTRAINT_VALUE = group.Constraint;
                                newLine.TIME_PERIOD = group.TimePeriod;
                            }
                            chargeLines.AddRange(newChargeLines);
                            totalCharge += newChargeLines.Sum(n => n.CHARGE);
                        }
                    }
                }
                else
                {
                    // Splits the rate details in two. Key false holds details bound to a specific
                    // value and key true holds generic details. The rule for each split depends on
                    // which fields the plan configures.
                    var rateLevelsDic = new Dictionary<bool, List<billing_rate_detail>>();
                    // With both constraint and period fields set and the clock outside the first
                    // period, a detail counts as specific only when it has both a group value and
                    // a time period.
                    if (!string.IsNullOrEmpty(priceMethodModel.RATE_CONSTRAINT_FIELD) && !string.IsNullOrEmpty(priceMethodModel.TIME_PERIOD_FIELD) && !isTimePeriod)
                    {
                        rateLevelsDic = allRateLevels.GroupBy(n => string.IsNullOrEmpty(n.GROUP_VALUE_ID) || string.IsNullOrEmpty(n.TIME_PERIOD)).ToDictionary(n => n.Key, n => n.ToList());
                    }
                    else if (!string.IsNullOrEmpty(priceMethodModel.RATE_CONSTRAINT_FIELD))
                    {
                        // Constraint field only: a detail is specific when it has a group value,
                        // whatever its period.
                        rateLevelsDic = allRateLevels.GroupBy(n => string.IsNullOrEmpty(n.GROUP_VALUE_ID)).ToDictionary(n => n.Key, n => n.ToList());
                    }
                    else
                    {
                        // No constraint field: a detail is specific when it has a time period.
                        rateLevelsDic = allRateLevels.GroupBy(n => string.IsNullOrEmpty(n.TIME_PERIOD)).ToDictionary(n => n.Key, n => n.ToList());
                    }
                    // Keys of price groups already charged from specific details. The keys are
                    // anonymous-type instances, which compare by value, so Except below can remove
                    // them.
                    List<object> hasCalGroups = new List<object>();
                    // Null constraints and periods become empty strings, so null and "" fall into
                    // one bucket and compare equal with detail keys built the same way.
                    var priceMethodGroupDic = priceMethodGroup.GroupBy(n => new { Constraint = n.Constraint ?? string.Empty, TimePeriod = n.TimePeriod ?? string.Empty }).ToDictionary(n => n.Key, n => n.ToList());
                    if (rateLevelsDic.ContainsKey(false))
                    {
                        // Specific details are bucketed by (GROUP_VALUE_ID, TIME_PERIOD). For
                        // example, a detail with GROUP_VALUE_ID "A" and no period gives key ("A",
                        // ""), which pairs with price groups whose Constraint is "A" and whose
                        // TimePeriod is null or empty.
                        foreach (var rateDetailWithoutGroup in rateLevelsDic[false].GroupBy(n => new { Constraint = n.GROUP_VALUE_ID ?? string.Empty, TimePeriod = n.TIME_PERIOD ?? string.Empty }))
                        {
                            var groupKey = rateDetailWithoutGroup.Key;
                            // FirstOrDefault yields null when nothing pairs, because an anonymous
                            // type is a reference type.
                            var pairKey = priceMethodGroupDic.Keys.FirstOrDefault(n => n.Constraint == groupKey.Constraint && n.TimePeriod == groupKey.TimePeriod);
                            if (pairKey != null)
                            {
                                // Every price group in the paired bucket is charged on its own,
                                // each with its own quantity.
                                foreach (BillingPriceMethodGroup.PriceMethodGroup group in priceMethodGroupDic[pairKey])
                                {
                                    List<billing_rate_detail> rateDetails = rateDetailWithoutGroup.ToList();

                                    //计算总费
                                    decimal groupQty = group.Qty;
                                    ConvertChargeByDecimalDispose(priceMethodModel.DECIMAL_DISPOSE_SC, ref groupQty, UserSetting.数量小数处理);
                                    //根据实际业务量计算费用
                                    List<BillingChargeLine> newChargeLines = CaclChargeLines(busList, allRateLevels, rateCharge, Mapper.Map<BillingPriceMethodDTO, billing_price_method>(priceMethodModel), groupQty, unity, false);
                                    foreach (BillingChargeLine newLine in newChargeLines)
                                    {
                                        newLine.BILLING_LEVEL_FILED = priceMethodModel.GROUP_FILED;
                                        newLine.BILLING_LEVEL_VALUE_ID = group.Group;
                                        newLine.BILLING_CONSTRAINT_FIELD = priceMethodModel.RATE_CONSTRAINT_FIELD;
                                        newLine.BILLING_CONSTRAINT_VALUE = group.Constraint;
                                        newLine.TIME_PERIOD = group.TimePeriod;
                                    }
                                    chargeLines.AddRange(newChargeLines);
                                    totalCharge += newChargeLines.Sum(n => n.CHARGE);
                                }
                                // Recording the key keeps these groups out of the generic-detail
                                // pass below, so they are not charged twice.
                                hasCalGroups.Add(pairKey);
                                busList.Add("BillingService_000165：".R() + groupKey.Constraint + "," +
                                            groupKey.TimePeriod + " BillingService_000166".R());
                            }
                            else
                            {
                                // A specific detail key with no matching price group is only
                                // logged and adds no charge.
                                busList.Add("BillingService_000165：".R() + groupKey.Constraint + "," +
                                            groupKey.TimePeriod + " BillingService_000167".R());
                            }
                        }
                    }

                    // The generic-detail pass runs only when some price-group keys remain
                    // uncharged and there are generic details to fall back on.
                    if (hasCalGroups.Count < priceMethodGroupDic.Count && rateLevelsDic.ContainsKey(true))
                    {
                        List<BillingPriceMethodGroup.PriceMethodGroup> calGroups = new List<BillingPriceMethodGroup.PriceMethodGroup>();
                        // The key type is anonymous, so a dynamic variable is used to index the
                        // dictionary with the keys left over.
                        foreach (dynamic groupKey in priceMethodGroupDic.Keys.Except(hasCalGroups))
                        {
                            calGroups.AddRange(priceMethodGroupDic[groupKey]);
                        }

                        List<billing_rate_detail> rateDetailWithGroup = rateLevelsDic[true];
                        List<billing_rate_detail> rateDetails = new List<billing_rate_detail>();
                        foreach (BillingPriceMethodGroup.PriceMethodGroup group in calGroups)
                        {
                            foreach (billing_rate_detail rateDetailTemp in rateDetailWithGroup)
                            {
                                // A detail with neither a group value nor a period applies to
                                // every group.
                                if (string.IsNullOrEmpty(rateDetailTemp.GROUP_VALUE_ID) && string.IsNullOrEmpty(rateDetailTemp.TIME_PERIOD))
                                {
                                    rateDetails.Add(rateDetailTemp);
                                    continue;
                                }
                                // When a constraint field is set, a detail with a group value
                                // applies only to the group whose Constraint equals it.
                                if (!string.IsNullOrEmpty(priceMethodModel.RATE_CONSTRAINT_FIELD) && !string.IsNullOrEmpty(rateDetailTemp.GROUP_VALUE_ID))
                                {
                                    if (rateDetailTemp.GROUP_VALUE_ID != group.Constraint)
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    // Otherwise a detail that has a period is skipped when the
                                    // plan sets a period field and the period differs from the
                                    // group's.
                                    if (!string.IsNullOrEmpty(priceMethodModel.TIME_PERIOD_FIELD) && !string.IsNullOrEmpty(rateDetailTemp.TIME_PERIOD) && rateDetailTemp.TIME_PERIOD != group.TimePeriod)
                                    {
                                        continue;
                                    }
                                }
                                rateDetails.Add(rateDetailTemp);
                            }

                            // A remaining group is charged only when the filter above kept at
                            // least one detail.
                            if (rateDetails.Count != 0)
                            {
                                busList.Add(group.Constraint + "," + group.TimePeriod + "BillingService_000168".R());

                                //计算总费
                                decimal groupQty = group.Qty;
                                ConvertChargeByDecimalDispose(priceMethodModel.DECIMAL_DISPOSE_SC, ref groupQty, UserSetting.数量小数处理);
                                //根据实际业务量计算费用
                                List<BillingChargeLine> newChargeLines = CaclChargeLines(busList, allRateLevels, rateCharge, Mapper.Map<BillingPriceMethodDTO, billing_price_method>(priceMethodModel), groupQty, unity, false);
                                foreach (BillingChargeLine newLine in newChargeLines)
                                {
                                    newLine.BILLING_LEVEL_FILED = priceMethodModel.GROUP_FILED;
                                    newLine.BILLING_LEVEL_VALUE_ID = group.Group;
                                    newLine.BILLING_CONSTRAINT_FIELD = priceMethodModel.RATE_CONSTRAINT_FIELD;
                                    newLine.BILLING_CONSTRAINT_VALUE = group.Constraint;
                                    newLine.TIME_PERIOD = group.TimePeriod;
                                }
                                chargeLines.AddRange(newChargeLines);
                                totalCharge += newChargeLines.Sum(n => n.CHARGE);
                            }
                        }
                    }
                }
            }
            // Logs the charge type's display name and the total, formatted with two decimals.
            busList.Add("BillingService_000163：".R() + this.GetSysCodeNameByID("ChargeType", rateCharge.CHARGE_TYPE_SC, unity) + ",BillingService_000110：".R() + totalCharge.ToString("0.00"));

            return totalCharge;
        }
        /// <summary>
        /// The charge lines of the quantity qty on the rate's levels, as CalcChargeDetailService
        /// computes them from the contract rate's calculate type, decimals and tax; isGetLow applies
        /// the rate's minimum charge.
        /// </summary>
        private List<BillingChargeLine> CaclChargeLines(List<string> busList, List<billing_rate_detail> rateLevels, v_contract_rate_charge contractRate, billing_price_method priceMethod, decimal qty, IWmsWorkContext unity, bool isGetLow)
        {
            // A new calculator is built on each call, so no state carries over between groups.
            var calc = new global::SCM.WMS7.Service.Billing.CalcChargeDetailService();
            calc.SetParam(new global::SCM.WMS7.DTO.Other.Billing.CalcChargeDetailParamDTO
            {
                busList = busList,
                rateLevels = rateLevels,
                contractRate = contractRate,
                priceMethodModel = priceMethod,
                billingQty = qty,
                isGetLow = isGetLow
            });
            // The order matters: SetParam, then CalChargeByRateLevel, then GetBillingChargeLines.
            // The same busList instance is handed over with the parameters.
            calc.CalChargeByRateLevel();
            return calc.GetBillingChargeLines();
        }


        /// <summary>
        /// 通过费率明细计算费用
        /// </summary>
        /// <param name="busList">业务日志</param>
        /// <param name="rateLevels">未按数量排序的费率明细</param>
        /// <param name="rateLevel">按数量排序的费率明细</param>
        /// <param name="value">计费量值</param>
        /// <param name="lowCharge">最低费</param>
        /// <param name="decimalDispose">小数处理</param>
        /// <param name="calculateType">计算方式</param>
        /// <param name="isTaxIncluded">是否含税</param>
        /// <param name="taxCategory">税种</param>
        /// <param name="taxRate">税率</param>
        /// <param name="chargeLine">费用条目</param>
        /// <param name="priceMethodModel">价格方案</param>
        /// <param name="isGetLow">是否获取最低费用</param>
        /// <returns>费用</returns>
        public decimal CalChargeByRateLevel(List<string> busList, List<billing_rate_detail> rateLevels, billing_rate_detail rateLevel, decimal value, decimal lowCharge, string decimalDispose, string calculateType, string isTaxIncluded, string taxCategory, decimal taxRate, BillingChargeLine chargeLine, billing_price_method priceMethodModel, bool isGetLow)
        {
            // cost is the amount charged and finalValue the quantity billed. Both stay 0, and
            // LEVEL_LINE_ID is left unset, when calculateType is not "10", "20" or "30".
            decimal cost = 0M;
            decimal finalValue = 0M;
            // The chosen level's price is what the line reports as its unit price, even in the
            // tiered case that uses several levels.
            decimal price = rateLevel.PRICE.GetDecValue();

            if (calculateType == "10")
            {
                // Flat pricing: the whole quantity is charged at the chosen level. value is passed
                // by ref, so whatever CalChargeByStep leaves in it becomes the billed quantity.
                cost = this.CalChargeByStep(ref value, rateLevel.PRICE.GetDecValue(), rateLevel.STEP.GetDecValue(), priceMethodModel);
                finalValue = value;
                chargeLine.LEVEL_LINE_ID = rateLevel.LINE_ID;
            }
            else if (calculateType == "20")
            {
                // Tiered pricing walks rateLevels in list order and treats each BREAK as the width
                // of its tier, not as a running threshold. With value 250 and two levels of BREAK
                // 100, it bills 100 at level one, 100 at level two, and the remaining 50 at the
                // last level's price below.
                decimal everyValue = value;
                foreach (billing_rate_detail lev in rateLevels)
                {
                    chargeLine.LEVEL_LINE_ID = lev.LINE_ID;
                    // LEVEL_LINE_ID is overwritten at each pass, so it ends up naming the last
                    // level visited.
                    if (everyValue > lev.BREAK)
                    {
                        decimal QUANTITY = lev.BREAK.GetDecValue();
                        decimal itemCharge = this.CalChargeByStep(ref QUANTITY, lev.PRICE.GetDecValue(), lev.STEP.GetDecValue(), priceMethodModel);
                        cost += itemCharge;
                        finalValue += QUANTITY;
                    }
                    else
                    {
                        decimal itemCharge = this.CalChargeByStep(ref everyValue, lev.PRICE.GetDecValue(), lev.STEP.GetDecValue(), priceMethodModel);
                        cost += itemCharge;
                        finalValue += everyValue;
                    }

                    // The remaining quantity drops by the tier width whichever branch ran, and the
                    // walk stops as soon as nothing is left.
                    everyValue = everyValue - lev.BREAK.GetDecValue();
                    if (everyValue <= 0)
                    {
                        break;
                    }
                }

                // Any quantity beyond the sum of all tier widths is charged at the last level's
                // price and step.
                if (everyValue > 0 && rateLevels.Count > 0)
                {
                    billing_rate_detail lastLevel = rateLevels[rateLevels.Count - 1];
                    decimal itemCharge = this.CalChargeByStep(ref everyValue, lastLevel.PRICE.GetDecValue(), lastLevel.STEP.GetDecValue(), priceMethodModel);
                    cost += itemCharge;
                    finalValue += everyValue;
                }
            }
            else if (calculateType == "30")
            {
                // Base-plus-excess pricing indexes rateLevels[0], so the list must hold at least
                // one level. Up to the first level's BREAK, only its DEFAULT_CHARGE is charged and
                // the full value is billed.
                if (value <= rateLevels[0].BREAK)
                {
                    finalValue = value;
                    cost = rateLevels[0].DEFAULT_CHARGE.GetValueOrDefault();
                    chargeLine.LEVEL_LINE_ID = rateLevels[0].LINE_ID;
                }
                else
                {
                    // Above the first break, the chosen level's default charge is added to the
                    // price of the quantity over that level's break.
                    decimal defaultCharge = rateLevel.DEFAULT_CHARGE.GetValueOrDefault();
                    decimal otherValue = value - rateLevel.BREAK.GetDecValue();

                    // A chosen level with no default charge falls back to the first level's charge
                    // and break. For example, with a first level of BREAK 10 and DEFAULT 50, a
                    // value of 25 gives 50 plus the step charge on 15.
                    if (defaultCharge == 0M)
                    {
                        defaultCharge = rateLevels[0].DEFAULT_CHARGE.GetValueOrDefault();
                        otherValue = value - rateLevels[0].BREAK.GetDecValue();
                    }

                    decimal itemCharge = this.CalChargeByStep(ref otherValue, rateLevel.PRICE.GetDecValue(), rateLevel.STEP.GetDecValue(), priceMethodModel);
                    cost = defaultCharge + itemCharge;
                    // In this case the billed quantity is only the excess over the break, not the
                    // full value.
                    finalValue = otherValue;
                    chargeLine.LEVEL_LINE_ID = rateLevel.LINE_ID;
                }
            }

            // Logs the level, the unit price and the raw cost before any decimal handling or tax.
            busList.Add("BillingService_000170：".R() + rateLevel.LINE_ID.ToString("0") + ",BillingService_000109：".R() + price.ToString("0.00") + ",BillingService_000110：".R() + cost.ToString("0.00"));
            // Decimal handling is applied before tax, so the tax is worked out on the adjusted
            // amount.
            ConvertChargeByDecimalDispose(decimalDispose, ref cost, UserSetting.费用小数处理);

            // Tax applies only when a category is given and the rate is non-zero. The rate is a
            // fraction, for example 0.13.
            if (!string.IsNullOrEmpty(taxCategory) && taxRate != 0M)
            {
                chargeLine.TAX_CATEGORY = taxCategory;
                chargeLine.TAX_RATE = taxRate;
                // Tax-included: cost stays the gross amount. At cost 113 and rate 0.13, the
                // original charge is 100 and the tax is 13.
                if (isTaxIncluded == "Y") //含税
                {
                    //原价=本次结算总价/(1+税率)
                    decimal originalCharge = cost / (1 + taxRate);
                    ConvertChargeByDecimalDispose(decimalDispose, ref originalCharge, UserSetting.费用小数处理);
                    chargeLine.ORIGINAL_CHARGE = originalCharge;

                    //税额 =本次结算总价/(1+税率)*税率 
                    decimal taxCharge = cost / (1 + taxRate) * taxRate;
                    // The tax is always rounded to 2 decimals, whatever the charge-decimals
                    // setting is.
                    taxCharge = Math.Round(taxCharge, 2, MidpointRounding.AwayFromZero);
                    chargeLine.TAX_CHARGE = taxCharge;
                }
                else
                {
                    chargeLine.ORIGINAL_CHARGE = cost;

                    // Tax-excluded: at cost 100 and rate 0.13, the tax is 13 and the cost becomes
                    // the gross 113.
                    decimal taxCharge = cost * taxRate;
                    taxCharge = Math.Round(taxCharge, 2, MidpointRounding.AwayFromZero);
                    chargeLine.TAX_CHARGE = taxCharge;

                    //总金额=原价+税额
                    cost = cost + (decimal)chargeLine.TAX_CHARGE;
                }
            }
            else
            {
                chargeLine.ORIGINAL_CHARGE = cost;
            }

            //若计算出的金额小于最小值，则取最小值；
            if (isGetLow && lowCharge != 0M && lowCharge > cost)
            {
                // The minimum is compared with the amount after tax. The unit price is zeroed, so
                // a line raised to the minimum reports no price.
                cost = lowCharge;
                price = 0;
                busList.Add("BillingService_000171".R());
            }

            chargeLine.BILLING_PRICE = price;
            chargeLine.BILLING_QTY = finalValue;

            // Only the stored CHARGE is rounded to the charge-decimals setting, away from zero.
            // The returned cost skips this rounding and can differ from it.
            chargeLine.CHARGE = Math.Round(cost, CommonMethod.GetSettingValue(UserSetting.费用小数处理), MidpointRounding.AwayFromZero);

            return cost;
        }
    }
}
