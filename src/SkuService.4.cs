/*
 * Validates and saves SKU replenishment lines one at a time, and returns stored lines for a
 * search. SaveSkuReplenishment first passes the putaway rules of every listed SKU to PreLoad. For
 * each row it then runs CheckSkuRepToLocType and a chain of checks against owner, SKU, pack,
 * rotation rule, quantity bounds, locations and the same SKU's other replenishment lines, then
 * inserts or updates the sku_replenishment record and commits. A row that fails a check or throws
 * is skipped: its item and message go into the returned list, and later rows still run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Mvc.Plugins;
using Quantum.FrameWorkCore.Mvc.WebUI.Attributes;
using Quantum.FrameWorkCore.Tool;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common;
using AutoMapper;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Data.Common;
using Quantum.FrameWorkCore.WebUI;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service
{
    public partial class SkuService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.IService.ISkuService
    {
        #region 补货相关
        /// <summary>
        /// 保存SKU补货信息
        /// </summary>
        /// <param name="objectList">保存信息对象</param>
        /// <returns>错误信息集合</returns>
        public List<object> SaveSkuReplenishment(List<DTO.Edit.SkuReplenishmentEditDTO> objectList)
        {
            SCM.WMS7.Model.Models.import_setting importSetting = null;

            // Each entry is a two-element list holding the rejected DTO and its message, so an
            // empty list means every row was saved.
            var returnList = new List<object>();

            // Runs once for the whole batch, before any row is checked, instead of inside the
            // loop.
            PreLoad(objectList);

            for (int objectIndex = 0; objectIndex < objectList.Count; objectIndex++)
            {
                var item = objectList[objectIndex];
                // Any exception in this block, including business exceptions from
                // CheckSkuRepToLocType and a failing Commit, is caught below and recorded for this
                // row only.
                try
                {
                    CheckSkuRepToLocType(item);
                    #region 校验
                    // The owner, then the SKU, must exist. Each miss adds an error naming the
                    // missing key and moves on to the next row.
                    var ownerModel = _crud.GetByID<SCM.WMS7.Model.Models.owner>(item.OWNER_ID);//货主设定
                    if (ownerModel==null)
                    {
                        returnList.Add(new List<object> { item, C.R("Outbound_000543") + item.OWNER_ID + C.R("Outbound_000393") });
                        continue;
                    }
                    var skuModel = _crud.GetByID<SCM.WMS7.Model.Models.sku>(item.OWNER_ID, item.SKU_ID);//SKU设定
                    if (skuModel ==null)
                    {
                        returnList.Add(new List<object> { item, C.R("SkuManage_000730") + item.OWNER_ID + C.R("SkuManage_000731") + item.SKU_ID + C.R("Outbound_000393") });
                        continue;
                    }
                    // A SKU without a pack is rejected. Otherwise the SKU's own PACK_ID replaces
                    // whatever PACK_ID the caller sent.
                    if (string.IsNullOrWhiteSpace(skuModel.PACK_ID))
                    {
                        returnList.Add(new List<object> { item, C.R("SkuManage_000730") + item.OWNER_ID + C.R("SkuManage_000731") + item.SKU_ID + C.R("SkuManage_000732") });
                        continue;
                    }
                    else
                    {
                        item.PACK_ID = skuModel.PACK_ID;
                    }

                    //补货规则存在性验证
                    if (!string.IsNullOrEmpty(item.ROTATION_RULE_ID) && (_crud.GetByID<SCM.WMS7.Model.Models.rotation_rule>(item.ROTATION_RULE_ID) == null))
                    {
                        // An empty rotation rule is allowed; only a given id with no stored rule
                        // rejects the row.
                        returnList.Add(new List<object> { item, C.R("SkuManage_000733") + item.ROTATION_RULE_ID + C.R("Outbound_000393") });
                        continue;
                    }

                    //验证补货上下界单位值为空时默认为1
                    if (string.IsNullOrEmpty(item.TOP_BOTTON_BOUND_UOM_ID))
                    {
                        item.TOP_BOTTON_BOUND_UOM_ID = "1";
                    }
                    //补货级别为空时默认为1
                    if (string.IsNullOrEmpty(item.REPLENISHMEN_LEVEL))
                    {
                        item.REPLENISHMEN_LEVEL = "1";
                    }
                    //查询包装信息
                    var packDetail = CacheMethod.GetPackDetail(skuModel.PACK_ID, item.TOP_BOTTON_BOUND_UOM_ID, _unity);
                    // A pack detail with a positive quantity is required only for a unit other
                    // than "1". The message uses one resource when the unit is "3" and another for
                    // any other value.
                    if (item.TOP_BOTTON_BOUND_UOM_ID!="1")
                    {
                        if (packDetail == null || packDetail.PACK_QTY <= 0)
                        {
                            returnList.Add(new List<object> { item, item.LINE_ID + string.Format(C.R("SkuManage_000734"),item.TOP_BOTTON_BOUND_UOM_ID == "3" ? C.R("Outbound_000415") : C.R("Outbound_000416")) });
                            continue;
                        }
                    }
                    //如果单位不为件，单位数量转换为件数量
                    if (packDetail != null && packDetail.PACK_QTY > 0)
                    {
                        // The bounds are multiplied whenever a detail with a positive PACK_QTY was
                        // found, unit "1" included. Example: unit "2" with PACK_QTY 12 turns min 2
                        // and max 5 into 24 and 60.
                        item.LOC_MIN_QTY = Common.CommonMethod.GetDecValue(packDetail.PACK_QTY) * item.LOC_MIN_QTY;
                        item.LOC_MAX_QTY = Common.CommonMethod.GetDecValue(packDetail.PACK_QTY) * item.LOC_MAX_QTY;
                    }
                    //验证库位数量上下界值
                    if ((item.LOC_MIN_QTY > item.LOC_MAX_QTY))
                    {
                        // The comparison runs on the converted bounds, so equal bounds pass.
                        returnList.Add(new List<object> { item, item.LINE_ID + C.R("SkuManage_000735") });
                        continue;
                    }
                    //验证指定库位正确性
                    if (!string.IsNullOrEmpty(item.LOC))
                    {
                        //添加表达式目录树查询支持
                        SearchParameters sch = new SearchParameters();
                        // Candidate locations are the active ones whose LOC_USAGE_SC equals the
                        // row's TO_LOC_USAGE. They are read untracked and then filtered in memory.
                        sch.QueryModel.Items.Add(new ConditionItem { Field = "LOC_USAGE_SC", Method = QueryMethod.EqualTo, Value = item.TO_LOC_USAGE });
                        sch.QueryModel.Items.Add(new ConditionItem { Field = "IS_ACTIVE", Method = QueryMethod.EqualTo, Value = "Y" });
                        var loc = _unitofWork.DataContext.locations.AsNoTracking().Where(sch.QueryModel).ToList();

                        // Keeps locations whose LOC_VAILDATION contains the substring "10" and
                        // whose IS_MIXSKU is "N"; an empty IS_MIXSKU counts as "N".
                        var templocs = loc.Where(w => !string.IsNullOrEmpty(w.LOC_VAILDATION) && w.LOC_VAILDATION.Contains("10") && ((string.IsNullOrEmpty(w.IS_MIXSKU) ? "N" : w.IS_MIXSKU) == "N")).Select(s => s.LOC).ToList();

                        // The lookup covers replenishment rows on item.LOC when it is a single-SKU
                        // location of the target usage. The next filter keeps a row when its owner
                        // or its SKU differs from this item, so a row with the same SKU under
                        // another owner also blocks.
                        var tempSkuRep = _unitofWork.DataContext.sku_replenishment.AsNoTracking().Where(w => w.LOC == item.LOC && templocs.Contains(w.LOC)).ToList();
                        tempSkuRep = tempSkuRep.Where(w => w.OWNER_ID != item.OWNER_ID || w.SKU_ID != item.SKU_ID).ToList();
                        if (tempSkuRep.Any())
                        {
                            // Only the first conflicting row's owner and SKU are named in the
                            // message.
                            returnList.Add(new List<object> { item, string.Format(C.R("SkuManage_000736"), item.LOC, tempSkuRep.First().OWNER_ID, tempSkuRep.First().SKU_ID) });
                            continue;
                        }
                    }
                    // Finds other lines of the same owner and SKU with the same from- and to-usage
                    // pair. Excluding the row's own LINE_ID lets a line be saved over itself.
                    var sameUsageSkuRep = _crud.GetByQuery<sku_replenishment>(x => x.OWNER_ID == item.OWNER_ID && x.SKU_ID == item.SKU_ID &&
                    x.FROM_LOC_USAGE == item.FROM_LOC_USAGE && x.TO_LOC_USAGE == item.TO_LOC_USAGE && x.LINE_ID != item.LINE_ID).ToList();
                    if (sameUsageSkuRep != null && sameUsageSkuRep.Count > 0)
                    {
                        // A duplicate is either this row and another both having no LOC, or
                        // another line having the same LOC as this row.
                        if (((string.IsNullOrEmpty(item.LOC)) && sameUsageSkuRep.Any(n => string.IsNullOrEmpty(n.LOC))) || sameUsageSkuRep.Any(n => n.LOC == item.LOC))
                        {
                            returnList.Add(new List<object> { item, C.R("SkuManage_000737") });
                            continue;
                        }
                        else
                        {
                            // An empty LOC reaches this point only when every other line has a
                            // LOC, so the location group decides: both groups empty, or equal
                            // groups, reject the row. Example: the others use LOC A1 with no
                            // group, and this row has neither LOC nor group, so it is rejected.
                            if (string.IsNullOrEmpty(item.LOC))
                            {
                                if (((string.IsNullOrEmpty(item.LOC_GROUP)) && sameUsageSkuRep.Any(n => string.IsNullOrEmpty(n.LOC_GROUP))) || sameUsageSkuRep.Any(n => n.LOC_GROUP == item.LOC_GROUP))
                                {
                                    returnList.Add(new List<object> { item, C.R("SkuManage_000738") });
                                    continue;
                                }
                            }
                        }
                    }
                    //验证指定库位组的存在性
                    if (!string.IsNullOrEmpty(item.LOC_GROUP))
                    {
                        //补货规则库位互斥验证
                        if (_crud.GetByQuery<sku_replenishment>(x => x.OWNER_ID == item.OWNER_ID && x.SKU_ID == item.SKU_ID && x.LOC_GROUP == item.LOC_GROUP).ToList().Count > 0)
                        {
                            // The group is looked up among locations only when some line of this
                            // owner and SKU already carries it, which on an update can be this
                            // same line. A group that no line uses is not looked up here.
                            var locGropPs = _crud.GetByQuery<location>(x => x.LOC_GROUP == item.LOC_GROUP).ToList();
                            if (locGropPs.Count == 0)
                            {
                                returnList.Add(new List<object> { item, item.LINE_ID + C.R("SkuManage_000739") });
                                continue;
                            }
                        }
                    }
                    //目标库位指定方式：按库位且未指定库位验证
                    if (!string.IsNullOrEmpty(item.TO_LOC_TYPE) && item.TO_LOC_TYPE == DTO.Enum.SkuReplenishmentToLocType.PICKZONE.OrdinalCode())
                    {
                        if (string.IsNullOrEmpty(item.LOC) && string.IsNullOrEmpty(item.LOC_GROUP))
                        {
                            // For the PICKZONE target type, at least one of LOC and LOC_GROUP must
                            // be set.
                            returnList.Add(new List<object> { item, C.R("LOC") + "," + C.R("LOC_GROUP") + "至少维护其一" });
                            continue;
                        }
                    }
                    #endregion
                    #region 编辑操作
                    // A lookup by owner, SKU and line id chooses between insert and update.
                    var existed = _crud.GetByID<sku_replenishment>(item.OWNER_ID, item.SKU_ID, item.LINE_ID);
                    if (existed == null)
                    {
                        Common.CommonMethod.CheckUpdateData("INSERT", importSetting);

                        existed = new sku_replenishment();

                        // The DTO now holds the SKU's PACK_ID, the defaulted unit and level, and
                        // the converted quantities. It is mapped onto the new entity before
                        // AutoFillModelData and ConvertNULL run on it.
                        WmsAutoMapper.Mapper.Map<DTO.Edit.SkuReplenishmentEditDTO, SCM.WMS7.Model.Models.sku_replenishment>(item, existed);

                        AutoFillModelData<SCM.WMS7.Model.Models.sku_replenishment>(existed);
                        Common.CommonMethod.ConvertNULL(existed);

                        _crud.Insert(existed);
                    }
                    else
                    {
                        if (importSetting != null)
                        {
                            item = Common.CommonMethod.CheckUpdateData("UPDATE", importSetting, item, WmsAutoMapper.Mapper.Map<SCM.WMS7.Model.Models.sku_replenishment, SCM.WMS7.DTO.Edit.SkuReplenishmentEditDTO>(existed, new SCM.WMS7.DTO.Edit.SkuReplenishmentEditDTO())) as SCM.WMS7.DTO.Edit.SkuReplenishmentEditDTO;
                        }

                        // The edited DTO is mapped over the loaded entity, and the same fill and
                        // null conversion follow before Update.
                        WmsAutoMapper.Mapper.Map<DTO.Edit.SkuReplenishmentEditDTO, SCM.WMS7.Model.Models.sku_replenishment>(item, existed);

                        AutoFillModelData<SCM.WMS7.Model.Models.sku_replenishment>(existed);
                        Common.CommonMethod.ConvertNULL(existed);

                        _crud.Update(existed);
                    }
                    #endregion
                    // Committing inside the loop sends each row's insert or update before the next
                    // row is checked, rather than once for the whole batch.
                    _unitofWork.Commit(true);
                }
                catch (Exception ex)
                {
                    returnList.Add(new List<object> { item, ex.Message });

                }
            }
            return returnList;
        }

        #region 扩展
        private void PreLoad(List<DTO.Edit.SkuReplenishmentEditDTO> objectList)
        {
            // Grouping by owner lets each owner's SKUs be fetched in one GetSkuRules call. The
            // distinct REP_PUTAWAY_RULE_ID values of those SKUs are then passed to
            // AddPutawayRuleDetails.
            var skuOwnerGourp = objectList.GroupBy(g => g.OWNER_ID);
            foreach (var owner in skuOwnerGourp)
            {
                var skus = owner.Select(s => s.SKU_ID).ToArray();
                var skuRules = _ownerInfo.GetSkuRules(owner.Key, skus).Select(s => s.REP_PUTAWAY_RULE_ID).Distinct().ToArray();
                _ruleInfo.AddPutawayRuleDetails(skuRules);
            }
        }

        #endregion







        /// <summary>
        /// 搜索SKU补货信息
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<sku_replenishment> SearchSkuReplenishment(SearchParameters search)
        {
            // Returns the rows GetByPage yields for the given parameters, materialised as a list.
            return _crud.GetByPage<sku_replenishment>(search).ToList();
        }
        #endregion

        /// <summary>
        /// 方案目标货位类型: a fixed-location replenishment needs its LOC, a rule-assigned one the
        /// SKU's replenishment putaway rule (as the wave's exceed-allocate replenishment checks it).
        /// </summary>
        private void CheckSkuRepToLocType(DTO.Edit.SkuReplenishmentEditDTO skuRep)
        {
            // Only the Fixed and Rule target types are checked here; any other TO_LOC_TYPE passes.
            // The exception thrown is caught by the save loop and reported as that row's message.
            if (skuRep.TO_LOC_TYPE == SCM.WMS7.DTO.Enum.SkuReplenishmentToLocType.Fixed.OrdinalCode())
            {
                if (string.IsNullOrEmpty(skuRep.LOC))
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("{0}[{1}]固定补货时{2}不能为空"), C.R("SKU_ID"), skuRep.SKU_ID, C.R("LOC")));
                }
            }
            else if (skuRep.TO_LOC_TYPE == SCM.WMS7.DTO.Enum.SkuReplenishmentToLocType.Rule.OrdinalCode())
            {
                // A SKU with no rule record is treated the same as one whose rule has no
                // REP_PUTAWAY_RULE_ID.
                var skuRule = _ownerInfo.GetSkuRule(skuRep.OWNER_ID, skuRep.SKU_ID);
                if (string.IsNullOrEmpty(skuRule?.REP_PUTAWAY_RULE_ID))
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("{0}[{1}]动态补货时{2}不能为空"), C.R("SKU_ID"), skuRep.SKU_ID, C.R("REP_PUTAWAY_RULE_ID")));
                }
            }
        }
    }
}
