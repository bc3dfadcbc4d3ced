/*
 * Merges shipping stock-up detail lines per owner and SKU according to each pair's stock-up rule,
 * then sorts the result and rotates it to resume after a given location. An owner cache is filled
 * with the owners and their SKU rules first, because the rule lookup for each owner/SKU pair reads
 * from it. The rule ids found are used to load only the rule detail rows marked for stock-up
 * tracking. Pairs whose rule has such rows collapse into one line per distinct combination of the
 * tracked fields plus unit and pack, with summed quantities and a derived status. Every other line
 * passes through unchanged.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.BaseInfo.DTO;
using SCM.WMS7.Contract.RequestModel.BaseInfo;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Out;
using SCM.WMS7.DTO.BaseInfoService;
using SCM.WMS7.DTO.CommonService;
using SCM.WMS7.DTO.DataReport;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Shipping;
using SCM.WMS7.DTO.WARE;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {

        /// <summary>
        /// 按拣货规则汇总,详情是根据拣货规则设置分拣字段	
        /// </summary>
        /// <param name="data"></param>
        /// <param name="nowLoc"></param>
        /// <param name="sortField"></param>
        /// <returns></returns>
        public List<ShippingStockupDetailSkuDTO> SumStockupDetailsByStockupRule(List<ShippingStockupDetailSkuDTO> data, string nowLoc, string sortField = null)
        {
            // An empty list skips all lookups and is returned as it came in.
            if (data.Count > 0)
            {
                var repository = unity.Resolve<CrudRepositoryBase>();
                var cache = unity.Resolve<CacheOwnerInfo>();
                var grpOwner = data.GroupBy(n => n.OWNER_ID);
                // Owners and their SKU rules must be loaded into the cache before
                // GetSkuRule is called below.
                cache.AddOwners(grpOwner.Select(n => n.Key).ToArray(), false);
                foreach (var item in grpOwner)
                {
                    cache.AddSkuRules(item.Key, item.Select(n => n.DEFAULT_STOCKUP_RULE_ID).Distinct().ToArray());
                }
                var stockupNoneDataRules = from n in data
                                           group n
                                           by new { n.OWNER_ID, n.SKU_ID };
                // Each owner/SKU pair takes the DEFAULT_STOCKUP_RULE_ID of its first line. If the
                // cache holds a SKU rule for that id, the pair uses that rule's STOCKUP_RULE_ID;
                // otherwise it keeps the default id.
                var skuStockupRuleDic = stockupNoneDataRules.ToDictionary(n => n.Key, n =>
                {
                    var defaultRuleId = n.First().DEFAULT_STOCKUP_RULE_ID;
                    var skuStock = cache.GetSkuRule(n.Key.OWNER_ID, defaultRuleId);
                    if (skuStock != null)
                    {
                        return skuStock.STOCKUP_RULE_ID;
                    }
                    else
                    {
                        return defaultRuleId;
                    }
                });
                // Pairs that end up with a null or empty rule id are dropped here, so their lines
                // are added unmerged further down.
                skuStockupRuleDic = skuStockupRuleDic.Where(n => !string.IsNullOrEmpty(n.Value)).ToDictionary(n => n.Key, n => n.Value);
                var ruleids = skuStockupRuleDic.Values.Distinct().ToList();
                // Only detail rows with IS_STOCKUP_TRACKING equal to "Y" are loaded. A rule
                // without such rows gives an empty ruleMaps, and its pairs pass through unmerged.
                var stockupRuleList = repository.GetByQuery<stockup_rule_detail>(q => ruleids.Contains(q.STOCKUP_RULE_ID) && q.IS_STOCKUP_TRACKING == "Y", true, false);
                var resultListNew = new List<ShippingStockupDetailSkuDTO>();
                PropertyInfo[] newProperties = typeof(ShippingStockupDetailSkuDTO).GetProperties().ToArray();
                foreach (var item in stockupNoneDataRules)
                {
                    if (skuStockupRuleDic.ContainsKey(item.Key))
                    {
                        var ruleMaps = stockupRuleList.Where(n => n.STOCKUP_RULE_ID == skuStockupRuleDic[item.Key]).ToList();
                        if (ruleMaps.Any())
                        {
                            List<string> ruleFileds = ruleMaps.Select(n => n.STOCKUP_RULE_FIELD).ToList();
                            // A property is selected when its name, with "SSD_" and "SOD_"
                            // removed, matches a rule field. This runs before UOM_ID and PACK_ID
                            // are appended, so those two only widen the grouping key.
                            var baseProperty = newProperties.Where(p => ruleFileds.Contains(p.Name.Replace("SSD_", "").Replace("SOD_", ""))).ToArray();
                            ruleFileds.Add("UOM_ID");
                            ruleFileds.Add("PACK_ID");
                            //数据
                            foreach (var group in item.GroupBy(n => string.Join(",", ruleFileds.Select(f => n.Decode(f.ToLower())).ToList())))
                            {
                                // Lines are grouped on the comma-joined Decode values of each
                                // lower-cased rule field, plus unit and pack. For example, one
                                // rule field with two distinct values among a pair's lines yields
                                // two merged lines.
                                ShippingStockupDetailSkuDTO skuMin = new ShippingStockupDetailSkuDTO();
                                var first = group.First();
                                // The prefixed copies from the first line run before the explicit
                                // assignments below. Any value set by both is therefore
                                // overwritten by those assignments.
                                skuMin.Extend<ShippingStockupDetailSkuDTO, ShippingStockupDetailSkuDTO>(first, "SSD_", false, "SSD_");
                                skuMin.Extend<ShippingStockupDetailSkuDTO, ShippingStockupDetailSkuDTO>(first, "SOD_", false, "SOD_");
                                // For example, lines with stock-up quantities 5 and 3 and picked
                                // quantities 5 and 0 merge to 8 and 5, which gives Processing.
                                skuMin.STOCKUP_QTY = group.Sum(n => n.STOCKUP_QTY);
                                skuMin.PICKED_QTY = group.Sum(n => n.PICKED_QTY);
                                skuMin.OWNER_ID = item.Key.OWNER_ID;
                                skuMin.SKU_ID = item.Key.SKU_ID;
                                skuMin.UOM_ID = first.UOM_ID;
                                skuMin.UOM_NAME = first.UOM_NAME;
                                skuMin.EA_UOM_ID = first.EA_UOM_ID;
                                skuMin.PACK_ID = first.PACK_ID;
                                skuMin.SKU_NAME = first.SKU_NAME;
                                skuMin.PACK_QTY = first.PACK_QTY;
                                skuMin.PK_LOGICAL_LOC = first.PK_LOGICAL_LOC;
                                foreach (var n in baseProperty)
                                {
                                    n.SetValue(skuMin, n.GetValue(first));
                                }
                                // A merged line where everything (or more) is picked is Complete,
                                // a partly picked one is Processing, and an unpicked one is New.
                                if (skuMin.PICKED_QTY >= skuMin.STOCKUP_QTY)
                                {
                                    skuMin.STOCKUP_STATUS_SC = ProcessStatus.Complete;
                                }
                                else if (skuMin.PICKED_QTY > 0)
                                {
                                    skuMin.STOCKUP_STATUS_SC = ProcessStatus.Processing;
                                }
                                else
                                {
                                    skuMin.STOCKUP_STATUS_SC = ProcessStatus.New;
                                }
                                resultListNew.Add(skuMin);
                            }
                            // Skips the pass-through add, so merged pairs are not added a second
                            // time with their original lines.
                            continue;
                        }
                    }
                    resultListNew.AddRange(item);

                }
                // A blank or whitespace sortField falls back to this comma-separated key list.
                sortField = string.IsNullOrWhiteSpace(sortField) ? "PK_LOGICAL_LOC,LOC,LPN_ID,SKU_ID" : sortField;
                var result = CommonMethod.OrderBy(resultListNew.AsQueryable(), sortField).ToList();
                if (!string.IsNullOrEmpty(nowLoc))
                {
                    // The list is rotated to start just after the last line at nowLoc. For
                    // example, locations A, A, B, C with nowLoc A give index 2, and the order
                    // becomes B, C, A, A. If no line matches, the index is 0 and the order is left
                    // as it is.
                    var indexOf = result.FindLastIndex(p => p.LOC == nowLoc) + 1;
                    if (indexOf > 0)
                    {
                        List<ShippingStockupDetailSkuDTO> newResult = new List<ShippingStockupDetailSkuDTO>();
                        newResult.AddRange(result.Skip(indexOf));
                        newResult.AddRange(result.Take(indexOf));
                        result = newResult;
                    }
                }
                return result;
            }
            return data;
        }
    }
}
