/*
 * Builds put-away location criteria from one put-away rule detail row and checks whether an
 * inventory move fits a rule. GetLocRuleDic turns the row's "Y" flags and positive kind limits
 * into a key/value dictionary. When the split-suggest flag is set, the size, volume, weight and
 * count checks are folded into one comma-joined entry under putawayLimitDimKey instead.
 * GetPutawayRuleCondition builds SQL AND fragments against LOCATION, escaping text values through
 * EscapeSqlLiteral, optionally reading stock to restrict location groups, and appending the shared
 * putawaySuggestLocFilter. PutawayRuleMoveValidate walks a rule dictionary and logs each check
 * under buID, returning true on the first mismatch; it then applies the order, receiving and SKU
 * filter lists through CheckPutawayRuleConstraint.
 */
using Autofac;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DAL.GD.Dapper;
using Quantum.FrameWorkCore.DAL.GD.Dapper.IRepository;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.QueryByFilter;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Mapping;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// 入库作业
    /// </summary>
    public partial class InboundFunction : BaseService
    {
        #region 获得上架规则中库存条件
        /// <summary>
        /// 获得上架规则中库存条件
        /// </summary>
        private Dictionary<string, string> GetLocRuleDic(putaway_rule_detail item)
        {
            // A flag produces an entry only when it equals exactly "Y"; null, empty or "y" leave
            // the key out, so consumers can test for the key's presence rather than its value.
            Dictionary<string, string> lstRule = new Dictionary<string, string>();
            // Decides whether the four capacity checks below are added as separate keys or
            // combined into one entry at the end.
            bool isSplitSuggestLoc = item.IS_SPLIT_SUGGEST_LOC == "Y";
            if (item.IS_EMPTY_LOC == "Y")
            {
                lstRule.Add("IS_EMPTY_LOC", item.IS_EMPTY_LOC);
            };
            if (item.IS_MERGE_LOC == "Y")
            {
                lstRule.Add("IS_MERGE_LOC", item.IS_MERGE_LOC);
            };
            if (item.IS_FORBID_MIXSKU == "Y")
            {
                lstRule.Add("IS_FORBID_MIXSKU", item.IS_FORBID_MIXSKU);
            };
            if (item.IS_FORBID_MIXLOT == "Y")
            {
                lstRule.Add("IS_FORBID_MIXLOT", item.IS_FORBID_MIXLOT);
            };
            if (item.IS_SAME_SKU == "Y")
            {
                lstRule.Add("IS_SAME_SKU", item.IS_SAME_SKU);
            };
            if (item.IS_SAME_LOT == "Y")
            {
                lstRule.Add("IS_SAME_LOT", item.IS_SAME_LOT);
            };
            if (item.IS_SAME_SKUCALSS == "Y")
            {
                lstRule.Add("IS_SAME_SKUCALSS", item.IS_SAME_SKUCALSS);
            };
            if (item.IS_SAME_SKUGOUP == "Y")
            {
                lstRule.Add("IS_SAME_SKUGOUP", item.IS_SAME_SKUGOUP);
            };
            if (item.IS_SAME_LOCGROUP == "Y")
            {
                lstRule.Add("IS_SAME_LOCGROUP", item.IS_SAME_LOCGROUP);
            };
            if (item.IS_SKU_KINDS_CHECK == "Y")
            {
                lstRule.Add("IS_SKU_KINDS_CHECK", item.IS_SKU_KINDS_CHECK);
            };
            if (item.IS_LOT_KINDS_CHECK == "Y")
            {
                lstRule.Add("IS_LOT_KINDS_CHECK", item.IS_LOT_KINDS_CHECK);
            }
            ;
            if (item.IS_SKUCLASS_KINDS_CHECK == "Y")
            {
                lstRule.Add("IS_SKUCLASS_KINDS_CHECK", item.IS_SKUCLASS_KINDS_CHECK);
            }
            ;
            if (item.IS_SKUGROUP_KINDS_CHECK == "Y")
            {
                lstRule.Add("IS_SKUGROUP_KINDS_CHECK", item.IS_SKUGROUP_KINDS_CHECK);
            }
            ;
            // A null or non-positive limit means no limit and adds nothing; a limit of 3 is stored
            // as the string "3".
            if ((item.SKU_KINDS_QTY ?? 0) > 0)
            {
                lstRule.Add("SKU_KINDS_QTY", item.SKU_KINDS_QTY.ToString());
            }
            ;
            if ((item.LOT_KINDS_QTY ?? 0) > 0)
            {
                lstRule.Add("LOT_KINDS_QTY", item.LOT_KINDS_QTY.ToString());
            }
            ;
            if (item.IS_LPN_TYPE_CHECK == "Y")
            {
                lstRule.Add("IS_LPN_TYPE_CHECK", item.IS_LPN_TYPE_CHECK);
            };
            if (item.IS_LPN_CHECK == "Y")
            {
                lstRule.Add("IS_LPN_CHECK", item.IS_LPN_CHECK);
            };
            if (item.IS_CASE_CHECK == "Y")
            {
                lstRule.Add("IS_CASE_CHECK", item.IS_CASE_CHECK);
            };
            if (item.IS_QTY_CHECK == "Y")
            {
                lstRule.Add("IS_QTY_CHECK", item.IS_QTY_CHECK);
            };
            if (item.IS_DIFFERENT_SKU_MIX_KEYLOT == "Y")
            {
                lstRule.Add("IS_DIFFERENT_SKU_MIX_KEYLOT", item.IS_DIFFERENT_SKU_MIX_KEYLOT);
            };
            // In split-suggest mode these four flags are skipped here and combined below, so a
            // consumer sees either the separate keys or the combined one, never both.
            if (!isSplitSuggestLoc && item.IS_SIZE_CHECK == "Y")
            {
                lstRule.Add("IS_SIZE_CHECK", item.IS_SIZE_CHECK);
            };
            if (!isSplitSuggestLoc && item.IS_VOLUME_CHECK == "Y")
            {
                lstRule.Add("IS_VOLUME_CHECK", item.IS_VOLUME_CHECK);
            };
            if (!isSplitSuggestLoc && item.IS_WEIGHT_CHECK == "Y")
            {
                lstRule.Add("IS_WEIGHT_CHECK", item.IS_WEIGHT_CHECK);
            };
            if (!isSplitSuggestLoc && item.IS_COUNT_CHECK == "Y")
            {
                lstRule.Add("IS_COUNT_CHECK", item.IS_COUNT_CHECK);
            };

            if (!string.IsNullOrEmpty(item.IS_NULL_ZONE) && item.IS_NULL_ZONE == "Y")
            {
                lstRule.Add("IS_NULL_ZONE", item.IS_NULL_ZONE);
            };

            // Example: with size and weight checked the value is "Size,Weight", always in the
            // order Size, Volume, Weight, Count. With none checked the key is still added, with an
            // empty string as its value.
            if (isSplitSuggestLoc)
            {
                var selectDims = new List<string>(4);
                bool isSizeCheck = item.IS_SIZE_CHECK == "Y";
                bool isVolumeCheck = item.IS_VOLUME_CHECK == "Y";
                bool isWeightCheck = item.IS_WEIGHT_CHECK == "Y";
                bool isCountCheck = item.IS_COUNT_CHECK == "Y";

                if (isSizeCheck)
                {
                    selectDims.Add(PutawayLimitDim.Size.ToString());
                }
                if (isVolumeCheck)
                {
                    selectDims.Add(PutawayLimitDim.Volume.ToString());
                }
                if (isWeightCheck)
                {
                    selectDims.Add(PutawayLimitDim.Weight.ToString());
                }
                if (isCountCheck)
                {
                    selectDims.Add(PutawayLimitDim.Count.ToString());
                }
                lstRule.Add(putawayLimitDimKey, string.Join(",", selectDims));
            }

            return lstRule;
        }
        #endregion

        /// <summary>
        /// The location groups of the locations where the owner's SKU is in stock (same
        /// location group put-away).
        /// </summary>
        private List<string> GetSkuInvLocGroupIds(IWmsWorkContext unity, string ownerId, string skuId)
        {
            // First step: the distinct locations holding positive stock of this owner's SKU. Both
            // queries pass true as the second argument to GetQueryableByQuery.
            var locs = unity.Resolve<CrudRepository<inv_lot_loc_lpn_case>>()
                .GetQueryableByQuery(n => n.SKU_OWNER_ID == ownerId && n.SKU_ID == skuId && n.INV_QTY > 0, true)
                .Select(n => n.LOC).Distinct().ToList();
            // Second step: the distinct groups of those locations. Locations with a null or empty
            // group are dropped, so a SKU stocked only in ungrouped locations yields an empty
            // list.
            return unity.Resolve<CrudRepository<location>>()
                .GetQueryableByQuery(n => locs.Contains(n.LOC) && n.LOC_GROUP != null && n.LOC_GROUP != "", true)
                .Select(n => n.LOC_GROUP).Distinct().ToList();
        }

        #region 获得上架规则条件
        /// <summary>
        /// 获得上架规则条件
        /// </summary>
        /// <param name="unity">上下文</param>
        /// <param name="ownerId">货主Id</param>
        /// <param name="skuId">商品Id</param>
        public string GetPutawayRuleCondition(putaway_rule_detail ptruledetail, IWmsWorkContext unity = null, string ownerId = null, string skuId = null)
        {
            // Every fragment starts with " AND", so the result is meant to be appended after an
            // existing WHERE clause. Rule fields that are empty or null add nothing, but the
            // active check below is always appended.
            string strCondition = string.Empty;
            //指定目标货位
            if (!string.IsNullOrEmpty(ptruledetail.TO_LOC))
            {
                strCondition += " AND LOCATION.LOC =  '" + EscapeSqlLiteral(ptruledetail.TO_LOC) + "'";
            };
            //目标库区
            if (!string.IsNullOrEmpty(ptruledetail.TO_ZONE_ID))
            {
                // TO_ZONE_ID is a comma-separated list that is escaped as a whole and then split;
                // for example "Z1,Z2" becomes " AND LOCATION.ZONE_ID IN ('Z1','Z2')".
                strCondition += "  AND LOCATION.ZONE_ID IN " + "('" + string.Join("','", EscapeSqlLiteral(ptruledetail.TO_ZONE_ID).Split(',').ToList()) + "')";
            }
            //货位用途     
            if (!string.IsNullOrEmpty(ptruledetail.LOC_USAGE_SC))
            {
                strCondition += "  AND LOCATION.LOC_USAGE_SC = '" + EscapeSqlLiteral(ptruledetail.LOC_USAGE_SC) + "'";
            }
            //货位属性             
            if (!string.IsNullOrEmpty(ptruledetail.LOC_CATEGORY_SC))
            {
                strCondition += "  AND LOCATION.LOC_CATEGORY_SC = '" + EscapeSqlLiteral(ptruledetail.LOC_CATEGORY_SC) + "'";
            }
            //货位分类             
            if (!string.IsNullOrEmpty(ptruledetail.LOC_HANDLING_SC))
            {
                strCondition += "  AND LOCATION.LOC_HANDLING_SC = '" + EscapeSqlLiteral(ptruledetail.LOC_HANDLING_SC) + "'";
            }
            //AB类型             
            if (!string.IsNullOrEmpty(ptruledetail.LOC_ABC_SC))
            {
                strCondition += "  AND LOCATION.LOC_ABC_SC = '" + EscapeSqlLiteral(ptruledetail.LOC_ABC_SC) + "'";
            }
            //货位标识             
            if (!string.IsNullOrEmpty(ptruledetail.LOC_PROPERTY))
            {
                strCondition += "  AND LOCATION.LOC_FLAG = '" + EscapeSqlLiteral(ptruledetail.LOC_PROPERTY) + "'";
            }
            //货区
            if (!string.IsNullOrEmpty(ptruledetail.LOC_GROUP))
            {
                strCondition += "  AND LOCATION.LOC_GROUP = '" + EscapeSqlLiteral(ptruledetail.LOC_GROUP) + "'";
            };
            //目标库区组:
            if (!string.IsNullOrEmpty(ptruledetail.TO_AREA_ID))
            {
                // An area group is not a column on LOCATION, so it is expanded to its zones
                // through a subquery on AREA_DETAIL, using the same comma-list handling as
                // TO_ZONE_ID.
                strCondition += "  AND LOCATION.ZONE_ID IN " + "(SELECT AREA_DETAIL.ZONE_ID FROM AREA_DETAIL AREA_DETAIL WHERE AREA_DETAIL.AREA_ID IN " + "('" + string.Join("','", EscapeSqlLiteral(ptruledetail.TO_AREA_ID).Split(',').ToList()) + "'))";
            }
            //层数             
            if (!string.IsNullOrEmpty(ptruledetail.LOC_FLOOR))
            {
                strCondition += "  AND LOCATION.LOC_FLOOR = '" + EscapeSqlLiteral(ptruledetail.LOC_FLOOR) + "'";
            }
            //货格  
            if (ptruledetail.LOC_LEVEL != null && ptruledetail.LOC_LEVEL != 0)
            {
                strCondition += "  AND LOCATION.LOC_LEVEL = " + ptruledetail.LOC_LEVEL;
            };
            //最大商品种类
            if (ptruledetail.SKU_KINDS_QTY != null && ptruledetail.SKU_KINDS_QTY != 0)
            {
                strCondition += "  AND LOCATION.MAX_SKU_KINDS_QTY = " + ptruledetail.SKU_KINDS_QTY;
            }
            //最大批次种类
            if (ptruledetail.LOT_KINDS_QTY != null && ptruledetail.LOT_KINDS_QTY != 0)
            {
                strCondition += "  AND LOCATION.MAX_LOT_KINDS_QTY = " + ptruledetail.LOT_KINDS_QTY;
            };
            //同库存货位组
            if (ptruledetail.IS_SAME_LOCGROUP == "Y" && unity != null && !string.IsNullOrEmpty(ownerId) && !string.IsNullOrEmpty(skuId))
            {
                var lstExsitLocGroupId = GetSkuInvLocGroupIds(unity, ownerId, skuId);
                if (lstExsitLocGroupId.Count == 0)
                {
                    // Throws instead of returning a condition that would match no location, so the
                    // caller gets a business error.
                    throw new BusinessException("没有货品的库存货位组信息,不满足同货位组存放");
                };
                strCondition += "  AND LOCATION.LOC_GROUP IN ('" + lstExsitLocGroupId.GetSqlIn() + "')";
            }
            strCondition += "  AND LOCATION.IS_ACTIVE = 'Y' ";
            // 如果策略不是拣货策略
            if (ptruledetail.PUTAWAY_STRATEGY_ID != PutawayStrategy.Replenishment.ToString())
            {
                strCondition += "  AND LOCATION.STATUS = 'OK' ";
            }

            // putawaySuggestLocFilter is shared state. Its items are rewritten in place: each
            // Field gets a "LOCATION." prefix until the first field already containing a dot (past
            // the first character) is met. That item and all later ones are left unchanged.
            // Because the rewrite persists, a later call finds the first item already prefixed and
            // stops immediately.
            if (putawaySuggestLocFilter != null)
            {
                var searchParameters = new SearchParameters();
                searchParameters.QueryModel = putawaySuggestLocFilter;
                foreach (var item in searchParameters.QueryModel.Items)
                {
                    if (item.Field.IndexOf(".") > 0)
                    {
                        break;
                    }
                    else
                    {
                        item.Field = "LOCATION." + item.Field;
                    }
                }
                // The filter is turned into a WHERE fragment and joined with AND after the fixed
                // conditions.
                strCondition += " AND " + searchParameters.GetSqlWhere() + " ";
            }
            return strCondition;
        }

        #endregion

        #region 校验上架规则
        /// <summary>
        /// 校验入库通知单上架拔释规则
        /// </summary>
        public bool PutawayRuleMoveValidate(string buID, Dictionary<string, List<string>> dicLogBusinessList, Dictionary<string, string> putawayRuleDic, inv_move model, inv_move_detail detail, putaway_rule_detail item,
            sku skumodel, CacheOwnerInfo cacheOwnerInfo, putaway_strategy putawayStrategy = null)
        {
            // true means the rule does NOT fit the move; the name is kept as it stands.
            var isSubmit = false;
            // Only the five keys handled in the switch have any effect; other keys in the
            // dictionary are ignored.
            foreach (var rule in putawayRuleDic)
            {
                switch (rule.Key)
                {
                    case "MOVE_TYPE_SC":
                        // Skipped when there is no move header or the rule has no type. The rule
                        // value is a comma list, so "A,B" accepts a move of type A or B.
                        if (model != null && !string.IsNullOrEmpty(item.MOVE_TYPE_SC))
                        {
                            if (!item.MOVE_TYPE_SC.Split(',').Contains(model.MOVE_TYPE_SC))
                            {
                                // dicLogBusinessList must already contain buID; indexing a missing
                                // key throws KeyNotFoundException.
                                dicLogBusinessList[buID].Add("单据类型:" + model.MOVE_TYPE_SC + "和规则不匹配；规则类型：" + item.MOVE_TYPE_SC);
                                isSubmit = true;
                            }
                            else
                            {
                                dicLogBusinessList[buID].Add("单据类型:" + model.MOVE_TYPE_SC + "验证通过.");
                            }
                        }
                        break;
                    case "PACK_ID":
                        // A detail with no PACK_ID passes without a log entry, whatever the rule
                        // says.
                        if (detail != null && !string.IsNullOrEmpty(detail.PACK_ID))
                        {
                            if (!detail.PACK_ID.Equals(item.PACK_ID))
                            {
                                dicLogBusinessList[buID].Add(C.R("InboundReceivingFunction_Check20") + detail.PACK_ID + C.R("InboundReceivingFunction_Check20") + item.PACK_ID);
                                isSubmit = true;
                            }
                            else
                            {
                                dicLogBusinessList[buID].Add(C.R("InboundReceivingFunction_Check20") + detail.PACK_ID + C.R("InboundReceivingFunction_Check21"));
                            }
                        }
                        break;
                    case "LOT_TEMPLATE_ID":
                        // A missing SKU or template id is compared as null, so it counts as a
                        // mismatch when the rule names a template.
                        if (!string.Equals(skumodel?.LOT_TEMPLATE_ID, item.LOT_TEMPLATE_ID))
                        {
                            dicLogBusinessList[buID].Add("批次模板:" + skumodel?.LOT_TEMPLATE_ID + "和规则不匹配；规则批次模板：" + item.LOT_TEMPLATE_ID);
                            isSubmit = true;
                        }
                        else
                        {
                            dicLogBusinessList[buID].Add("批次模板:" + skumodel?.LOT_TEMPLATE_ID + C.R("InboundReceivingFunction_Check21"));
                        }
                        break;
                    case "SKU_PROPERTY":
                        if (detail != null && !string.IsNullOrEmpty(detail.SKU_PROPERTY))
                        {
                            if (!detail.SKU_PROPERTY.Equals(item.SKU_PROPERTY))
                            {
                                dicLogBusinessList[buID].Add(C.R("InboundReceivingFunction_Check23") + detail.SKU_PROPERTY + C.R("InboundReceivingFunction_Check24") + item.SKU_PROPERTY);
                                isSubmit = true;
                            }
                            else
                            {
                                dicLogBusinessList[buID].Add(C.R("InboundReceivingFunction_Check23") + detail.SKU_PROPERTY + C.R("InboundReceivingFunction_Check21"));
                            }
                        }
                        break;
                    case "SKU_ABC":
                        // Unlike the checks above, skumodel is dereferenced directly here. A
                        // missing sku_rule or an empty ABC value counts as a mismatch.
                        if (skumodel.sku_rule == null || string.IsNullOrEmpty(skumodel.sku_rule.ABC) || !skumodel.sku_rule.ABC.Equals(item.SKU_ABC))
                        {
                            dicLogBusinessList[buID].Add(C.R("InboundReceivingFunction_Check25") + skumodel.sku_rule?.ABC + C.R("InboundReceivingFunction_Check26") + item.SKU_ABC);
                            isSubmit = true;
                        }
                        else
                        {
                            dicLogBusinessList[buID].Add(C.R("InboundReceivingFunction_Check25") + skumodel.sku_rule.ABC + C.R("InboundReceivingFunction_Check21"));
                        }

                        break;
                }
                // Stops at the first failing rule, so later rules are neither checked nor logged.
                if (isSubmit)
                {
                    return isSubmit;
                }
            }
            #region 新版上架规则过滤条件

            // The order and receiving filters apply only to the Receive business type; a null
            // strategy skips them.
            if (putawayStrategy?.BUSINESS_TYPE == PutawayBusinessType.Receive.OrdinalCode())
            {
                // The filter collections must be non-null. Sorting by SEQ_NO makes the constraints
                // apply in their configured sequence.
                var lstOderFilter = item.putaway_rule_order_filter.OrderBy(o => o.SEQ_NO).ToList();
                if (model != null && lstOderFilter.Count > 0)
                {
                    // The move header is mapped onto an edit DTO so that
                    // CheckPutawayRuleConstraint evaluates the filter against that DTO's fields.
                    var inv_move_editDTO = new InvMoveEditDTO();
                    WmsAutoMapper.Mapper.Map(model, inv_move_editDTO);
                    var isShow = CheckPutawayRuleConstraint(new List<InvMoveEditDTO>() { inv_move_editDTO }, lstOderFilter);
                    if (!isShow)
                    {
                        dicLogBusinessList[buID].Add(C.R("Inbound_000085"));
                        isSubmit = true;
                    }
                }

                var lstReceivingFilter = item.putaway_rule_receiving_filter.OrderBy(o => o.SEQ_NO).ToList();

                // The receiving filter is skipped once the order filter has failed, so at most one
                // failure message is logged here.
                if (!isSubmit && detail != null && lstReceivingFilter.Count > 0)
                {
                    var isShow = CheckPutawayRuleConstraint(new List<inv_move_detail>() { detail }, lstReceivingFilter);
                    if (!isShow)
                    {
                        dicLogBusinessList[buID].Add(C.R("InboundReceivingFunction_Check27"));
                        isSubmit = true;
                    }
                }
            }
            #endregion
            #region SKU过滤条件
            // The SKU filter runs for any business type, but only if nothing has failed yet and
            // the owner cache is available.
            if (!isSubmit && skumodel != null && item.putaway_rule_sku_filter.Count > 0 && cacheOwnerInfo != null)
            {
                // Successive maps layer the alias, barcode, rule and UDF data from the owner cache
                // onto one DTO; a later map overwrites any same-named field set by an earlier one.
                var inv_move_editDTO = new SkuEditDTO();
                WmsAutoMapper.Mapper.Map(skumodel, inv_move_editDTO);
                WmsAutoMapper.Mapper.Map(cacheOwnerInfo.GetSkuAlias(skumodel.OWNER_ID, skumodel.SKU_ID), inv_move_editDTO);
                WmsAutoMapper.Mapper.Map(cacheOwnerInfo.GetSkuBarcode(skumodel.OWNER_ID, skumodel.SKU_ID), inv_move_editDTO);
                WmsAutoMapper.Mapper.Map(cacheOwnerInfo.GetSkuRule(skumodel.OWNER_ID, skumodel.SKU_ID), inv_move_editDTO);
                WmsAutoMapper.Mapper.Map(cacheOwnerInfo.GetSkuUdf(skumodel.OWNER_ID, skumodel.SKU_ID), inv_move_editDTO);
                var lstReceivingFilter = item.putaway_rule_sku_filter.OrderBy(o => o.SEQ_NO).ToList();
                var isShow = CheckPutawayRuleConstraint(new List<SkuEditDTO>() { inv_move_editDTO }, lstReceivingFilter);
                if (!isShow)
                {
                    dicLogBusinessList[buID].Add(C.R("InboundReceivingFunction_Check28"));
                    isSubmit = true;
                }
            }

            #endregion
            // false means every applicable check passed or was skipped.
            return isSubmit;
        }
        #endregion
    }
}
