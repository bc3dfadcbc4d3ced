/*
 * Reduces a quantity property on each item of a generic inventory list by amounts already claimed
 * elsewhere. Two kinds of claim are handled: open stock-up lines (shipping and production) under
 * the owner's active stock-up rule, and unconfirmed replenishment tasks. Both processing methods
 * read and write item properties by reflection, with processFieldId naming the quantity property,
 * and they use BuildSkuIds to collect SKUs when no single skuId is passed. For each item a
 * DefaultLambdaExpression predicate is built, compiled and applied in memory to the loaded claims,
 * and each match consumes quantity until the item reaches zero. CheckNeedProcessInv tells whether
 * a function type is enabled for the owner in setting SYS-10173.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System.Linq.Expressions;
using System.Reflection;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using Quantum.Applications;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvFunction : Quantum.FrameWorkCore.BaseClass.Service.BaseService
    {
        /// <summary>
        /// 处理备货库存
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="vinvenroryList"></param>
        /// <param name="ownerId"></param>
        /// <param name="functionType"></param>
        /// <param name="unity"></param>
        /// <param name="processFieldId"></param>
        /// <param name="skuId"></param>
        private void ProcessAchievedStockupVinventory<T>(List<T> vinvenroryList, string ownerId, string functionType, IWmsWorkContext unity, string processFieldId, string skuId = null, Dictionary<string, List<string>> dicLogBusinessList = null, string businessId = null)
        {
            //实体表信息
            owner ownerModel = unity.Resolve<CrudRepositoryBase>().GetByID<owner>(ownerId);
            //未定义规则则返回原库存
            if (string.IsNullOrEmpty(ownerModel.STOCKUP_RULE_ID))
                return;
            //获取货主配置的备货规则
            var stockup_rule = unity.Resolve<CrudRepositoryBase>().GetByID<stockup_rule>(ownerModel.STOCKUP_RULE_ID);
            // Inactive rules leave the inventory untouched, just as a missing rule does.
            if (stockup_rule.IS_ACTIVE != "Y")
                return;
            // Only detail rows flagged for tracking take part; each FIELD_ID names a property of T
            // that must agree between an inventory item and a stock-up line.
            var stockupRuleDetailList = unity.Resolve<CrudRepositoryBase>().GetByQuery<stockup_rule_detail>(n => n.STOCKUP_RULE_ID == ownerModel.STOCKUP_RULE_ID && n.IS_STOCKUP_TRACKING == "Y", true, false);
            if (!stockupRuleDetailList.Any())
                return;
            // A given skuId overrides the SKUs collected from the list, so only that SKU's
            // stock-up lines are loaded.
            var skuIds = string.IsNullOrEmpty(skuId) ? BuildSkuIds(vinvenroryList) : new List<string> { skuId };
            var status = new[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };//新建和部分备货

            // Loads shipping stock-up lines that are new or partly stocked up and still have
            // unpicked quantity (STOCKUP_QTY minus PICKED_QTY above zero).
            var stockupDetailList = unity.Resolve<CrudRepositoryBase>().GetByQuery<shipping_stockup_detail>(q =>
            q.OWNER_ID == ownerId
            && skuIds.Contains(q.SKU_ID)
            && status.Contains(q.STOCKUP_STATUS_SC)
            && ((q.STOCKUP_QTY - q.PICKED_QTY) > (decimal?)0), true, true); //备货明细
            var productionstockupList = unity.Resolve<CrudRepositoryBase>().GetByQuery<production_stockup_detail>(q =>
           q.OWNER_ID == ownerId
           && skuIds.Contains(q.SKU_ID)
           && status.Contains(q.STOCKUP_STATUS_SC)
           && ((q.STOCKUP_QTY - q.PICKED_QTY) > 0), true, true); //生产备货
            if (productionstockupList.Count > 0)
            {
                // Production stock-up lines are mapped into the shipping line type so that a
                // single matching loop handles both sources.
                stockupDetailList.AddRange(AutoMapperTool.Map<List<production_stockup_detail>, List<shipping_stockup_detail>>(productionstockupList));
            }
            if (stockupDetailList != null && stockupDetailList.Count > 0)
            {
                // Properties are read once per call; itemProperty is the quantity field that gets
                // reduced and written back.
                PropertyInfo[] properties = typeof(T).GetProperties();
                var itemProperty = properties.FirstOrDefault(n => n.Name == processFieldId);
                foreach (var vInventory in vinvenroryList)
                {
                    // 按需根据规则过滤数据
                    var lambda = new DefaultLambdaExpression<shipping_stockup_detail>(q => (q.STOCKUP_QTY - q.PICKED_QTY) > (decimal?)0);

                    // 设置规则条件
                    foreach (var ruleDetail in stockupRuleDetailList)
                    {
                        // Rule fields that T does not have are skipped, so fewer shared fields
                        // make the match broader.
                        var vPropertyInfo = properties.FirstOrDefault(n => n.Name == ruleDetail.FIELD_ID);

                        if (vPropertyInfo != null)
                        {
                            var value = vPropertyInfo.GetValue(vInventory);

                            // A blank or null string on the item matches lines where the field is
                            // empty or null, and continue keeps the plain value condition from
                            // also being added.
                            if (vPropertyInfo.PropertyType == typeof(string) && (string.IsNullOrEmpty(value?.ToString()) || null == value))
                            {
                                lambda.Contains(ruleDetail.FIELD_ID, new List<string> { "", null });
                                continue;
                            }

                            // Any other value adds a condition tying the line's field to the
                            // item's value.
                            lambda.Append(ruleDetail.FIELD_ID, value);
                        }
                    }
                    // The predicate is compiled per item and applied to the in-memory list, which
                    // also holds the quantities reduced by earlier items.
                    var conditionList = stockupDetailList.Where(lambda.GetExpression().Compile()).ToList();
                    if (conditionList.Any())
                    {
                        // The item's current quantity is read through ToString and then converted
                        // to decimal.
                        var qty = Convert.ToDecimal(itemProperty.GetValue(vInventory).ToString());

                        decimal? currentUseQty = 0;
                        // 处理备货数量
                        foreach (var item in conditionList)
                        {
                            // 最小值
                            currentUseQty = CommonMethod.GetDecReduce(item.STOCKUP_QTY, item.PICKED_QTY);
                            // Logging needs both the dictionary and businessId, and the dictionary
                            // must already hold a list under businessId or the indexer throws
                            // KeyNotFoundException; the logged amount is the line's open quantity
                            // before capping.
                            if (dicLogBusinessList != null && !string.IsNullOrEmpty(businessId))
                            {
                                dicLogBusinessList[businessId].Add($"订单号{item.SHIPPING_ORDER_ID}有备货明细,行号{item.LINE_ID},占用库存{currentUseQty}");
                            }
                            // Caps the use at what the item has left: with 6 left and a line open
                            // for 8, only 6 is used.
                            currentUseQty = currentUseQty >= qty ? qty : currentUseQty;

                            // 减扣库存
                            qty = CommonMethod.GetDecReduce(qty, currentUseQty);
                            // The remainder is written back after every line, so the item stays
                            // correct whichever way the loop ends.
                            itemProperty.SetValue(vInventory, qty);

                            // 扣减
                            item.STOCKUP_QTY = CommonMethod.GetDecReduce(item.STOCKUP_QTY, currentUseQty);

                            // 处理完成
                            if (qty == 0)
                            {
                                // Once the item is used up, the remaining lines keep their
                                // quantity for later items in the list.
                                break;
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// 是否继续执行流程
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="vinvenroryList"></param>
        /// <param name="ownerId"></param>
        /// <param name="functionType"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        private bool CheckNeedProcessInv<T>(List<T> vinvenroryList, string ownerId, string functionType, IWmsWorkContext unity)
        {
            // An empty or null list needs no processing.
            if (vinvenroryList == null || !vinvenroryList.Any())
                return false;
            // The setting value is a comma-separated list of function types enabled for the owner.
            var settingKey = CacheSysSetting.GetSettingValue(unity, "SYS-10173", ownerId, false);
            if (string.IsNullOrEmpty(settingKey))
            {
                return false;
            }
            // Tokens are compared exactly with no trimming, so "A, B" does not enable "B".
            if (!settingKey.Split(',').Contains(functionType))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 构造skuId
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="vinvenroryList"></param>
        /// <returns></returns>
        private List<string> BuildSkuIds<T>(List<T> vinvenroryList)
        {
            var skuIds = new List<string>();
            // T must expose a SKU_ID property; each value is converted with ToString.
            PropertyInfo skuProperty = typeof(T).GetProperty("SKU_ID");
            foreach (var item in vinvenroryList)
            {
                string value = skuProperty.GetValue(item).ToString();
                // Duplicates are dropped and first-seen order is kept, so a list with SKUs X, Y, X
                // yields X, Y.
                if (!skuIds.Contains(value))
                {
                    skuIds.Add(value);
                }
            }
            return skuIds;
        }

        /// <summary>
        /// 处理补货库存
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="vinvenroryList"></param>
        /// <param name="ownerId"></param>
        /// <param name="functionType"></param>
        /// <param name="unity"></param>
        /// <param name="processFieldId"></param>
        /// <param name="skuId"></param>
        private void ProcessReplenishmentVinventory<T>(List<T> vinvenroryList, string ownerId, string functionType, IWmsWorkContext unity, string processFieldId, string skuId = null, Dictionary<string, List<string>> dicLogBusinessList = null, string businessId = null)
        {
            //检查是否有补货任务没有完成上架
            if (WhetherReplenishmentTaskesUpInventory(unity, null))
                return;
            // Open replenishments are those whose status is not "150" and whose REP_QTY exceeds
            // REP_CONFIRM_QTY; the query stays composable until ToList.
            var replenishments = unity.Resolve<CrudRepositoryBase>().GetQueryableByQuery<replenishment>((n =>
            n.SKU_OWNER_ID == ownerId
            && (n.REPLENISHMENT_STATUS_SC != "150")
            && (n.REP_QTY > n.REP_CONFIRM_QTY)), true);
            // The SKU filter is added to the query before it runs, either for the SKUs in the list
            // or for the single given skuId.
            if (string.IsNullOrEmpty(skuId))
            {
                var skuIds = BuildSkuIds(vinvenroryList);
                replenishments = replenishments.Where(n => skuIds.Contains(n.SKU_ID));
            }
            else
            {
                replenishments = replenishments.Where(n => n.SKU_ID == skuId);
            }

            // Materialised once, so the quantity reductions below carry over from one item to the
            // next.
            var replenishmentsList = replenishments.ToList();
            if (replenishmentsList == null || !replenishmentsList.Any())
                return;
            // The item's LOC, LPN_ID and CASE_ID are matched against the replenishment's FROM_LOC,
            // FROM_LPN_ID and FROM_CASE_ID.
            var filterWhere = new List<string> { "LOC", "LPN_ID", "CASE_ID" };
            PropertyInfo[] properties = typeof(T).GetProperties();
            var itemProperty = properties.FirstOrDefault(n => n.Name == processFieldId);
            foreach (var vInventory in vinvenroryList)
            {
                // 按需根据规则过滤数据
                var lambda = new DefaultLambdaExpression<replenishment>(q => q.REP_QTY > q.REP_CONFIRM_QTY);

                // 设置规则条件
                foreach (var field in filterWhere)
                {
                    var vPropertyInfo = properties.FirstOrDefault(n => n.Name == field);

                    if (vPropertyInfo != null)
                    {
                        var value = vPropertyInfo.GetValue(vInventory);

                        // A blank value adds no condition, which widens the match; the stock-up
                        // matching above instead treats blank as a required empty value.
                        if (value != null && !string.IsNullOrEmpty(value.ToString().GetRealString()))
                        {
                            lambda.Append("FROM_" + field, value.ToString());
                        }
                    }
                }
                // Only replenishments that match every non-blank location field of this item are
                // consumed.
                var conditionList = replenishmentsList.Where(lambda.GetExpression().Compile()).ToList();
                if (conditionList.Any())
                {
                    var qty = Convert.ToDecimal(itemProperty.GetValue(vInventory).ToString());

                    decimal? currentUseQty = 0;
                    // 处理补货数量
                    foreach (var item in conditionList)
                    {
                        // 最小值
                        currentUseQty = CommonMethod.GetDecReduce(item.REP_QTY, item.REP_CONFIRM_QTY);
                        if (dicLogBusinessList != null && !string.IsNullOrEmpty(businessId))
                        {
                            // Logs the full unconfirmed quantity of the task before it is capped
                            // to the item's remaining quantity.
                            dicLogBusinessList[businessId].Add($"补货任务{item.REPLENISHMENT_TEMPLATE_ID}未确认完成,占用库存{currentUseQty}");
                        }
                        // Use no more than the item still has, for example 3 when 3 remain and the
                        // task has 10 unconfirmed.
                        currentUseQty = currentUseQty >= qty ? qty : currentUseQty;

                       
                        // 减扣库存
                        qty = CommonMethod.GetDecReduce(qty, currentUseQty);
                        // Writes the reduced quantity back to the item's processFieldId property
                        // after each task.
                        itemProperty.SetValue(vInventory, qty);

                        // 扣减
                        item.REP_QTY = CommonMethod.GetDecReduce(item.REP_QTY, currentUseQty);

                        // 处理完成
                        if (qty == 0)
                        {
                            // The remaining tasks keep their reduced REP_QTY for later items in
                            // the list.
                            break;
                        }
                    }

                }
            }
            
        }
    }
}
