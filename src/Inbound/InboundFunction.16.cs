/*
 * Decides whether one putaway rule line fails to apply to a putaway detail, returning true on
 * mismatch and writing a log entry for each comparison under the business-unit key.
 * PutawayRuleReceiptValidate first checks the fixed keys in putawayRuleDic against the rule line
 * and returns at the first mismatch. It then applies the rule's receipt, receiving-history and SKU
 * filters in that order, stopping after the first one that fails. Each filter set is judged by
 * CheckPutawayRuleConstraint, which reads the filter rows by reflection, builds a where-string
 * through QtRuleSet and runs it with Dynamic LINQ against a one-item list.
 */
using Autofac;
using Autofac.Features.AttributeFilters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.ServiceModel;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.CacheModel;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Utility.Log;
using System.Collections.Concurrent;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.Search.BaseSearch;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.Select;


namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {


        /// <summary>
        /// dicLogBusinessList must already hold a list for buID, since every branch appends through
        /// the indexer, which throws KeyNotFoundException on a missing key. Only the keys of
        /// putawayRuleDic are used, and its values are ignored.
        /// </summary>
        private bool PutawayRuleReceiptValidate(string buID, Dictionary<string, List<string>> dicLogBusinessList, Dictionary<string,string> putawayRuleDic, receipt receiptmodel,
            putaway_detail putawaydetail, putaway_rule_detail item, receipt_detail_history rdhmodel, sku skumodel, CacheOwnerInfo cacheOwnerInfo, Common.Cache.CacheRuleInfo ruleInfo = null)

        {
            // True means the rule line does not fit this detail, so callers read a false return as
            // "rule applies".
            var result = false;
            //與匯入入庫堆疊規則條件比對
            foreach (var rule1 in putawayRuleDic)
            {
                // Any key other than the five handled below falls to the default branch and never
                // rejects the line.
                switch (rule1.Key)
                {
                    case "ORDER_TYPE_SC":
                        // The order type is compared only when a receipt is given; with
                        // receiptmodel null this key never rejects the line.
                        if (receiptmodel != null)
                        {
                            if (!receiptmodel.RECEIPT_TYPE_SC.Equals(item.ORDER_TYPE_SC))
                            {
                                dicLogBusinessList[buID].Add(C.R("Inbound_000073") + receiptmodel.RECEIPT_TYPE_SC + C.R("Inbound_000074") + item.ORDER_TYPE_SC + "");
                                result = true;
                            }
                            else
                            {
                                dicLogBusinessList[buID].Add(C.R("Inbound_000073") + receiptmodel.RECEIPT_TYPE_SC + C.R("Inbound_000075"));
                            }
                        }
                        break;
                    case "PACK_ID":
                        {
                            if (!putawaydetail.PACK_ID.Equals(item.PACK_ID))
                            {
                                dicLogBusinessList[buID].Add(C.R("Inbound_000076") + putawaydetail.PACK_ID + C.R("Inbound_000077") + item.PACK_ID + "");
                                result = true;
                            }
                            else
                            {
                                dicLogBusinessList[buID].Add(C.R("Inbound_000076") + putawaydetail.PACK_ID + C.R("Inbound_000075"));
                            }
                        }
                        break;
                    case "LOT_TEMPLATE_ID":
                        {
                            // The static string.Equals accepts a null skumodel, so a missing SKU
                            // with a null template on the rule counts as a match.
                            if (!string.Equals(skumodel?.LOT_TEMPLATE_ID, item.LOT_TEMPLATE_ID))
                            {
                                dicLogBusinessList[buID].Add(C.R("Inbound_000078") + skumodel?.LOT_TEMPLATE_ID + C.R("Inbound_000079") + item.LOT_TEMPLATE_ID + "");
                                result = true;
                            }
                            else
                            {
                                dicLogBusinessList[buID].Add(C.R("Inbound_000078") + skumodel?.LOT_TEMPLATE_ID + C.R("Inbound_000075"));
                            }
                        }
                        break;
                    case "SKU_PROPERTY":
                        {
                            if (!putawaydetail.SKU_PROPERTY.Equals(item.SKU_PROPERTY))
                            {
                                dicLogBusinessList[buID].Add(C.R("Inbound_000080") + putawaydetail.SKU_PROPERTY + C.R("Inbound_000081") + item.SKU_PROPERTY + "");
                                result = true;
                            }
                            else
                            {
                                dicLogBusinessList[buID].Add(C.R("Inbound_000080") + putawaydetail.SKU_PROPERTY + C.R("Inbound_000075"));
                            }
                        }
                        break;
                    case "SKU_ABC":
                        {
                            // This branch dereferences skumodel and cacheOwnerInfo directly, so
                            // both must be non-null whenever SKU_ABC is among the keys.
                            var skurule = cacheOwnerInfo.GetSkuRule(skumodel.OWNER_ID, skumodel.SKU_ID);
                            // A missing SKU rule or an empty ABC class is a mismatch even if the
                            // rule line also has no ABC; for example, class "A" against rule "B"
                            // logs both values and rejects.
                            if (skurule == null || string.IsNullOrEmpty(skurule.ABC) || !skurule.ABC.Equals(item.SKU_ABC))
                            {
                                dicLogBusinessList[buID].Add(C.R("Inbound_000082") + skurule?.ABC + C.R("Inbound_000083") + item.SKU_ABC + "");
                                result = true;
                            }
                            else
                            {
                                dicLogBusinessList[buID].Add(C.R("Inbound_000082") + skurule?.ABC + C.R("Inbound_000075"));
                            }
                        }
                        break;
                    default:
                        break;
                }
                // Checked inside the loop, so the first mismatching key ends the call and the keys
                // after it are neither compared nor logged.
                if (result)
                { return result; }
            }

            //進貨單條件比對
            var ReceiptRuleList = ruleInfo == null ? item.putaway_rule_order_filter.OrderBy(o => o.SEQ_NO).ToList() :
                ruleInfo.GetPutawayRuleOrderFiltersByLineId(item.PUTAWAY_RULE_ID, item.LINE_ID).OrderBy(o => o.SEQ_NO).ToList();

            // result is still false here because any earlier mismatch has already returned.
            // Filters come from the ruleInfo cache when it is supplied, otherwise from the rule
            // line's own collection, and are sorted by SEQ_NO either way.
            if (receiptmodel != null && ReceiptRuleList.Count > 0)
            {
                ReceiptEditDTO model = new ReceiptEditDTO();
                // The receipt and its arrival, trade-partner, transport and UDF records are merged
                // into one DTO, so a single filter set can name fields from any of them.
                WmsAutoMapper.Mapper.Map(receiptmodel, model);
                WmsAutoMapper.Mapper.Map(receiptmodel.receipt_arrival, model);
                WmsAutoMapper.Mapper.Map(receiptmodel.receipt_trade_partner, model);
                WmsAutoMapper.Mapper.Map(receiptmodel.receipt_transport, model);
                WmsAutoMapper.Mapper.Map(receiptmodel.receipt_udf, model);


                // A one-element list turns the generic check into a yes or no test for this
                // receipt.
                if (!CheckPutawayRuleConstraint(new List<ReceiptEditDTO> { model }, ReceiptRuleList))
                {
                    //不符合進貨單條件
                    dicLogBusinessList[buID].Add(C.R("Inbound_000085"));
                    result = true;
                }
            }

            //收貨明細歷史條件比對
            var ReceivingRuleList = ruleInfo == null ? item.putaway_rule_receiving_filter.OrderBy(o => o.SEQ_NO).ToList() :
                ruleInfo.GetPutawayRuleReceivingFiltersByLineId(item.PUTAWAY_RULE_ID, item.LINE_ID).OrderBy(o => o.SEQ_NO).ToList();

            // This is skipped once the receipt filters have failed, so only the first failing
            // filter set is logged.
            if (!result && rdhmodel != null && ReceivingRuleList.Count > 0)
            {

                if (!CheckPutawayRuleConstraint(new List<receipt_detail_history> { rdhmodel }, ReceivingRuleList))
                {
                    //不符合收貨條件
                    dicLogBusinessList[buID].Add(C.R("Inbound_000086"));
                    result = true;
                }
            }

            //商品條件比對
            var SkuRuleList = ruleInfo == null ? item.putaway_rule_sku_filter.OrderBy(o => o.SEQ_NO).ToList() :
                ruleInfo.GetPutawayRuleSkuFiltersByLineId(item.PUTAWAY_RULE_ID, item.LINE_ID).OrderBy(o => o.SEQ_NO).ToList();
            // The SKU filters need the owner cache as well as the SKU, because alias, barcode,
            // rule and UDF data are looked up there before mapping.
            if (!result && skumodel != null && SkuRuleList.Count > 0 && cacheOwnerInfo != null)
            {
                // The SKU and its cached alias, barcode, rule and UDF records are merged into one
                // DTO so that filters can name fields from any of them.
                SkuEditDTO model = new SkuEditDTO();
                WmsAutoMapper.Mapper.Map(skumodel, model);
                WmsAutoMapper.Mapper.Map(cacheOwnerInfo.GetSkuAlias(skumodel.OWNER_ID, skumodel.SKU_ID), model);
                WmsAutoMapper.Mapper.Map(cacheOwnerInfo.GetSkuBarcode(skumodel.OWNER_ID, skumodel.SKU_ID), model);
                WmsAutoMapper.Mapper.Map(cacheOwnerInfo.GetSkuRule(skumodel.OWNER_ID, skumodel.SKU_ID), model);
                WmsAutoMapper.Mapper.Map(cacheOwnerInfo.GetSkuUdf(skumodel.OWNER_ID, skumodel.SKU_ID), model);

                if (!CheckPutawayRuleConstraint(new List<SkuEditDTO> { model }, SkuRuleList))
                {
                    //不符合商品條件
                    dicLogBusinessList[buID].Add(C.R("Inbound_000084"));
                    result = true;
                }
            }
            // False only when every applicable key and filter set matched.
            return result;
        }

        /// <summary>
        /// 判斷進貨單、收貨明細歷史、商品是否符合條件
        /// </summary>
        /// <typeparam name="T">底層物件名(receipt_arrival, receipt_trade_partner, receipt_transport, receipt_udf, receipt_detail_history, sku, sku_alias, sku_barcode,
        ///                                          sku_rule, sku_udf</typeparam>
        /// <typeparam name="RuleT">底層物件條件檔名(putaway_rule_order_filter, putaway_rule_receiving_filter, putaway_rule_sku_filter</typeparam>
        /// <param name="models">底層物件集合(receipt, receipt_detail_history, sku)</param>
        /// <param name="filters">條件集合集合(putaway_rule_order_filter, putaway_rule_receiving_filter,putaway_rule_sku_filter</param>
        /// <returns>true:符合條件, false:不符合條件</returns>
        private bool CheckPutawayRuleConstraint<T, RuleT>(List<T> models, List<RuleT> filters) where RuleT : class
        {
            //透過反射取得model所有屬性
            PropertyInfo[] properties = typeof(T).GetProperties();
            //透過反射取得filter所有屬性
            PropertyInfo[] filterProperties = typeof(RuleT).GetProperties();

            // Holds one entry per usable filter row, and this list alone is turned into the
            // where-string.
            List<RuleSetValue> ruleset = new List<RuleSetValue>();

            // Filter rows are read by property name, so RuleT must expose FILTER_VALUE,
            // FILTER_FIELD, LOGIC, OPERATOR, GROUP and SEQ_NO, or the FirstOrDefault(...).GetValue
            // call throws NullReferenceException.
            foreach (var filter in filters)
            {
                string fieldValue = filterProperties.FirstOrDefault(f => f.Name == "FILTER_VALUE").GetValue(filter)?.ToString();

                // Rows with an empty value are dropped and add no condition.
                if (!string.IsNullOrEmpty(fieldValue))
                {
                    string fieldName = filterProperties.FirstOrDefault(f => f.Name == "FILTER_FIELD").GetValue(filter)?.ToString();

                    // A FILTER_FIELD that is not a property of T is also dropped, so it never
                    // reaches the dynamic query.
                    if (properties.FirstOrDefault(f => f.Name == fieldName) != null)
                    {
                        // LOGIC is upper-cased, so "and" and "AND" are stored the same way.
                        string logic = filterProperties.FirstOrDefault(f => f.Name == "LOGIC").GetValue(filter)?.ToString().ToUpper();

                        string op = filterProperties.FirstOrDefault(f => f.Name == "OPERATOR").GetValue(filter)?.ToString();

                        string group = filterProperties.FirstOrDefault(f => f.Name == "GROUP").GetValue(filter)?.ToString();

                        string seqNo = filterProperties.FirstOrDefault(f => f.Name == "SEQ_NO").GetValue(filter)?.ToString();
                        // For example, a row with field SKU_ID, operator "=", value X1, logic
                        // "and" and SEQ_NO "2" becomes FiledValue SKU_ID, Op "=", Val X1, Logic
                        // AND, SortId 2.
                        ruleset.Add(new RuleSetValue()
                        {
                            FiledValue = fieldName,
                            Group = group,
                            Logic = logic,
                            Op = op,
                            Val = fieldValue,
                            SortId = DataConver.GetInt(seqNo)
                        });
                    }
                }
            }

            // The rule set becomes a text predicate that System.Linq.Dynamic.Core parses at run
            // time. A field or value that does not fit T's property types fails only here, when
            // the string is parsed or run.
            var Dynamic = QtRuleSet.BuildSqlWhereByRule(ruleset).ToString();


            // With the single-model lists built by the caller, Any is true exactly when that model
            // satisfies the predicate.
            if (!models.AsQueryable().Where(Dynamic).Any())
            {
                //不符合規則
                return false;
            }
            return true;
        }
    }
}
