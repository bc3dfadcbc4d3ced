/*
 * Keeps tally rules and their detail lines, and turns them into tally group numbers for receipt
 * lines. The rule and detail create, read, update and delete methods hand off to _baseDataEx and
 * _crud; detail create and update first check the classification type against what the parent rule
 * allows. GetTypeValue lists the area, zone or location values a detail may pick, narrowed by the
 * parent rule detail's TYPE_VALUE unless the rule belongs to the root tally class, which is the
 * active TallyClass code with the lowest SEQ_NO. GetGroupIdsUpdateDetail splits receipt lines into
 * batches and resolves each SKU to a location, then each location to a group number by walking
 * location, zone and area. It then writes every line's group inside one transaction, using "Y1"
 * when nothing matched.
 */
using SCM.WMS7.DTO.Other;
using Autofac.Extras.DynamicProxy;
using Dapper;
using SCM.Base.ServiceInterFace.Base;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.BaseData;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.ExecuteSql;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Dapper.Database.Abstractions.Models;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWork;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonClass;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.TraceException;
using Quantum.FrameWorkCore.WebApiInterface.Controller.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.Manage.Interfaces;

namespace SCM.WMS7.Service
{
    public partial class TallyRuleService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, ITallyRuleService
    {
        /// <summary>
        /// Does the DTO-mapped work: query lists by SearchParameters, edit models by key, saves and
        /// deletes.
        /// </summary>
        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Entity-level queries, single reads and raw SQL execution.
        /// </summary>
        private CrudRepositoryBase _crud;
        /// <summary>
        /// Supplies the database transaction and the commit/reset calls used by the bulk group
        /// update.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        private IWmsWorkContext unity;
        /// <summary>
        /// All dependencies come from the container; none are checked for null here.
        /// </summary>
        public TallyRuleService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, 
            UnitOfWork<scmwmsContext> unitofWork,
            IWmsWorkContext _unity)
        {
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitofWork;
            unity = _unity;
        }
        
        /// <summary>
        /// Search parameters are passed through unchanged, so filtering, paging and sorting are
        /// whatever the caller puts in them.
        /// </summary>
        public List<TallyRuleQueryDTO> GetQueryModeList(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<tally_rule, TallyRuleQueryDTO>(seachParameters);
        }
        
        public List<TallyRuleDetailQueryDTO> GetQueryDetailModeList(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<tally_rule_detail, TallyRuleDetailQueryDTO>(seachParameters);
        }
        
        public TallyRuleEditDTO GetByID(string id)
        {
            return _baseDataEx.GetEditModel<tally_rule, TallyRuleEditDTO>(id);
        }

        /// <summary>
        /// Detail rows are removed before their headers, so no detail is left pointing at a deleted
        /// rule id. Missing ids are not reported, and the result is true whenever neither call
        /// throws.
        /// </summary>
        public bool Delete(List<string> ids)
        {
            _crud.Delete<tally_rule_detail>(t => ids.Contains(t.TALLY_RULES_ID));
            _baseDataEx.Delete<tally_rule>(b => ids.Contains(b.TALLY_RULES_ID));
            return true;
        }

        /// <summary>
        /// Rejects a duplicate key. If a rule with the same TALLY_RULES_ID already exists, it
        /// throws with the Setting_000693 text, formatted with the field label and the id, and
        /// saves nothing.
        /// </summary>
        public TallyRuleEditDTO Create(TallyRuleEditDTO edit)
        {
            var model = _baseDataEx.GetEditModel<tally_rule, TallyRuleEditDTO>(edit.TALLY_RULES_ID);

            if (model != null)
            {
                throw new Exception(String.Format(C.R("Setting_000693"), C.R("TALLY_RULES_ID"), edit.TALLY_RULES_ID));
            }
            _baseDataEx.SaveModel<tally_rule, TallyRuleEditDTO>(edit, edit.TALLY_RULES_ID);
            return edit;
        }

        /// <summary>
        /// Unlike Create, there is no existence check, so whether a missing id gets inserted or
        /// fails depends on SaveModel.
        /// </summary>
        public TallyRuleEditDTO Update(TallyRuleEditDTO editDTO)
        {
            _baseDataEx.SaveModel<tally_rule, TallyRuleEditDTO>(editDTO, editDTO.TALLY_RULES_ID);
            return editDTO;
        }

        /// <summary>
        /// Returns the active rules of the tally class that comes one step before `type` in SEQ_NO
        /// order. Example: codes A (SEQ_NO 1), B (2) and C (3) are read as C, B, A; for type B the
        /// loop sets the flag on B and takes A on the next pass.
        /// </summary>
        public List<TallyRuleQueryDTO> GetByType(string type)
        {
            bool value = false;
            string tallyClass = string.Empty;
            var codeList = _crud.GetByQuery<sys_code_detail>(s => s.SYS_CODE_TYPE == "TallyClass" && s.IS_ACTIVE.Equals("Y"))
                .OrderByDescending(p => p.SEQ_NO).ToList();
            foreach (var code in codeList)
            {
                // The flag is tested before the match, so the code after the matching one is
                // taken, not the match itself. When `type` is the last code or is not found,
                // tallyClass stays empty and only rules with an empty TALLY_CLASS are returned.
                if (value)
                {
                    tallyClass = code.SYS_CODE;
                    break;
                }

                if (code.SYS_CODE == type)
                {
                    value = true;
                }
            }

            var tallyRuleList = _crud.GetByQuery<tally_rule>(t => t.TALLY_CLASS == tallyClass && t.IS_ACTIVE == "Y");
            return WmsAutoMapper.Mapper.Map<List<tally_rule>, List<TallyRuleQueryDTO>>(tallyRuleList);
        }

        /// <summary>
        /// Returns every detail of one rule, with no active filter and no ordering applied here.
        /// </summary>
        public List<TallyRuleDetailQueryDTO> GetDetailsByTallyRuleId(string id)
        {
            var detailList = _crud.GetByQuery<tally_rule_detail>(t => t.TALLY_RULES_ID == id);
            return WmsAutoMapper.Mapper.Map<List<tally_rule_detail>, List<TallyRuleDetailQueryDTO>>(detailList);
        }

        public TallyRuleDetailEditDTO GetDetailByID(string id)
        {
            return _baseDataEx.GetEditModel<tally_rule_detail, TallyRuleDetailEditDTO>(id);
        }

        /// <summary>
        /// Details are deleted by their GUID, not by rule id, so only the listed lines go.
        /// </summary>
        public bool DeleteDetails(List<string> ids)
        {
            _baseDataEx.Delete<tally_rule_detail>(b => ids.Contains(b.GUID));
            return true;
        }
        
        public TallyRuleDetailEditDTO CreateDetail(TallyRuleDetailEditDTO edit)
        {
            CheckTypeValueIsTrue(edit);
            var ruleDetailList = _crud.GetByQuery<tally_rule_detail>(t => t.TALLY_RULES_ID == edit.TALLY_RULES_ID);
            // For a rule with no details the list is empty, FirstOrDefault gives null, maxSeq is
            // null, and numbering starts at 1.
            var maxSeq = ruleDetailList?.OrderByDescending(l => l.LINE_ID)?.FirstOrDefault()?.LINE_ID;
            if (maxSeq != null)
            {
                edit.LINE_ID = maxSeq.Value + 1;
            }
            else
            {
                edit.LINE_ID = 1;
            }
            edit.GUID = Guid.NewGuid().ToString("N");
            _baseDataEx.SaveModel<tally_rule_detail, TallyRuleDetailEditDTO>(edit, edit.GUID);
            return edit;
        }

        /// <summary>
        /// Builds an id-to-display-name map for the given ids of one type. Zones are reached
        /// through area_detail rows whose ZONE_ID is listed, and locations are limited to the given
        /// usage; an unrecognised type yields an empty map.
        /// </summary>
        private Dictionary<string, string> GetByDiffTypeCheck(string type, List<string> ids, string locType)
        {
            var dic = new Dictionary<string, string>();
            List<area_detail> areaDetailList = null;
            List<string> zoneIds = null;
            switch (type)
            {
                case "区域":
                case "Area":
                    var areaList = _crud.GetByQuery<area>(a => a.IS_ACTIVE == "Y" && ids.Contains(a.AREA_ID));
                    foreach (var area in areaList)
                    {
                        dic.Add(area.AREA_ID, area.AREA_NAME);
                    }

                    break;
                case "储区":
                case "Zone":
                    areaDetailList = _crud.GetByQuery<area_detail>(z => ids.Contains(z.ZONE_ID));
                    if (!areaDetailList.Any())
                    {
                        return dic;
                    }
                    else
                    {
                        zoneIds = areaDetailList.Select(a => a.ZONE_ID).Distinct().ToList();
                        var zoneList = _crud.GetByQuery<zone>(z => z.IS_ACTIVE == "Y" && zoneIds.Contains(z.ZONE_ID));
                        foreach (var zone in zoneList)
                        {
                            dic.Add(zone.ZONE_ID, zone.ZONE_NAME);
                        }
                    }

                    break;
                case "货位":
                case "Location":
                    var locList = _crud.GetByQuery<location>(l => l.IS_ACTIVE == "Y" && ids.Contains(l.LOC) && locType == l.LOC_USAGE_SC);
                    foreach (var loc in locList)
                    {
                        dic.Add(loc.LOC, loc.LOC);
                    }

                    break;
                default:
                    return dic;
            }

            return dic;
        }

        /// <summary>
        /// 校验分类类型: the detail's CLASSIFICATION_TYPE must be one of the types the rule allows
        /// (GetClassificationType of its TALLY_RULES_ID).
        /// </summary>
        private void CheckTypeValueIsTrue(TallyRuleDetailEditDTO edit)
        {
            // When the rule id is unknown, or its parent detail cannot be found, the allowed list
            // is empty and every type is rejected.
            if (!GetClassificationType(edit.TALLY_RULES_ID).Contains(edit.CLASSIFICATION_TYPE))
            {
                throw new BusinessException(string.Format(C.R("SkuManage_000740"), C.R("CLASSIFICATION_TYPE"), edit.CLASSIFICATION_TYPE));
            }
        }

        /// <summary>
        /// Lists the active TallyClass codes in ascending SEQ_NO order; callers treat the first one
        /// as the root class. Throws when there are none, so callers always get at least one
        /// element.
        /// </summary>
        private List<sys_code_detail> GetCodeDetail()
        {
            var codeList = _crud.GetByQuery<sys_code_detail>(s => s.SYS_CODE_TYPE == "TallyClass" && s.IS_ACTIVE.Equals("Y")).OrderBy(p => p.SEQ_NO).ToList();
            if (!codeList.Any())
            {
                throw new Exception(C.R("Setting_000699"));
            }

            return codeList;
        }
        
        /// <summary>
        /// Checks the type like CreateDetail does, but keeps the caller's LINE_ID and GUID and
        /// saves under that GUID.
        /// </summary>
        public TallyRuleDetailEditDTO UpdateDetail(TallyRuleDetailEditDTO edit)
        {
            CheckTypeValueIsTrue(edit);
            _baseDataEx.SaveModel<tally_rule_detail, TallyRuleDetailEditDTO>(edit, edit.GUID);
            return edit;
        }

        /// <summary>
        /// Works out which classification types a detail of this rule may use. Root-class rules,
        /// and rules whose parent detail is an area, get all three. A zone parent removes area, a
        /// location parent leaves only location, and a parent type outside these three leaves all
        /// three.
        /// </summary>
        public List<string> GetClassificationType(string id)
        {
            List<string> types = new List<string> { C.R("区域"), C.R("储区"), C.R("货位") };
            var tallyRule = _crud.GetByID<tally_rule>(id);
            if (tallyRule == null)
            {
                return new List<string>();
            }

            // GetCodeDetail throws when there are no codes, so `code` is never null here.
            var code = GetCodeDetail().FirstOrDefault();
            if (tallyRule.TALLY_CLASS == code.SYS_CODE)
            {
                return types;
            }

            // The parent detail is the line of the parent rule whose GROUP_NUMBER equals this
            // rule's PARENT_TALLY_RULES_GROUP_ID.
            var parentRuleDetail = _crud.Get<tally_rule_detail>(t => tallyRule.PARENT_TALLY_RULES_ID == t.TALLY_RULES_ID
                                                                     && tallyRule.PARENT_TALLY_RULES_GROUP_ID == t.GROUP_NUMBER);
            if (parentRuleDetail == null)
            {
                return new List<string>();
            }

            if (parentRuleDetail.CLASSIFICATION_TYPE == C.R("区域"))
            {
                return types;
            }

            else if (parentRuleDetail.CLASSIFICATION_TYPE == C.R("储区"))
            {
                types.Remove(C.R("区域"));
                return types;
            }

            else if (parentRuleDetail.CLASSIFICATION_TYPE == C.R("货位"))
            {
                types.Remove(C.R("区域"));
                types.Remove(C.R("储区"));
                return types;
            }
            return types;
        }
        
        /// <summary>
        /// The list holds the rule id first, the classification type second, and the location usage
        /// last. With only two items, LastOrDefault returns the type itself as the usage.
        /// </summary>
        public Dictionary<string, string> GetTypeValue(List<string> patermaters)
        {
            var tallyRule = _crud.GetByID<tally_rule>(patermaters?.FirstOrDefault());
            if (tallyRule == null)
            {
                return new Dictionary<string, string>();
            }

            var isRoot = false;
            var codeList = GetCodeDetail();
            if (!codeList.Any())
            {
                return new Dictionary<string, string>();
            }

            var code = codeList.FirstOrDefault();
            if (tallyRule.TALLY_CLASS == code.SYS_CODE)
            {
                isRoot = true;
            }

            // Indexing assumes at least two items; a shorter list throws here instead of returning
            // an empty map.
            var type = patermaters[1];
            if (string.IsNullOrEmpty(type))
            {
                return new Dictionary<string, string>();
            }

            var locType = patermaters.LastOrDefault();
            // Root-class rules have no parent to narrow by, so every active value of the type is
            // offered.
            if (isRoot)
            {
                return GetTypeValues(type, locType);
            }

            var parentRuleDetail = _crud.Get<tally_rule_detail>(t => tallyRule.PARENT_TALLY_RULES_ID == t.TALLY_RULES_ID
                                                          && tallyRule.PARENT_TALLY_RULES_GROUP_ID == t.GROUP_NUMBER);
            if (parentRuleDetail == null || string.IsNullOrEmpty(parentRuleDetail.TYPE_VALUE))
            {
                return new Dictionary<string, string>();
            }

            // The parent's TYPE_VALUE is a comma-separated id list; "Z01,Z02" gives the two ids
            // Z01 and Z02.
            var ids = parentRuleDetail.TYPE_VALUE.Split(',').ToList();
            // With the same type on both levels the choice is limited to exactly the parent's ids.
            // Otherwise the parent's ids are mapped down to the values they contain.
            if (parentRuleDetail.CLASSIFICATION_TYPE == type)
            {
                return GetBySameType(type, ids, locType);
            }

            return GetByDiffType(type, ids, locType, parentRuleDetail.CLASSIFICATION_TYPE);
        }

        /// <summary>
        /// Maps the parent's ids down to values of `type`. Zones are found through area_detail
        /// rows, by ZONE_ID when the parent is also a zone and by AREA_ID otherwise. Locations are
        /// found by LOC, by the zones listed, or through area to zone, and are always limited to
        /// the given LOC_USAGE_SC.
        /// </summary>
        private Dictionary<string, string> GetByDiffType(string type, List<string> ids, string locType, string parentType)
        {
            var dic = new Dictionary<string, string>();
            List<area_detail> areaDetailList = null;
            List<location> locationList = null;
            List<string> zoneIds = null;
            switch (type)
            {
                case "区域":
                case "Area":
                    var areaList = _crud.GetByQuery<area>(a => a.IS_ACTIVE == "Y" && ids.Contains(a.AREA_ID));
                    foreach (var area in areaList)
                    {
                        dic.Add(area.AREA_ID, area.AREA_NAME);
                    }

                    break;
                case "储区":
                case "Zone":
                    if (parentType == type)
                    {
                        areaDetailList = _crud.GetByQuery<area_detail>(z => ids.Contains(z.ZONE_ID));
                    }
                    else
                    {
                        areaDetailList = _crud.GetByQuery<area_detail>(z => ids.Contains(z.AREA_ID));
                    }
                    if (!areaDetailList.Any())
                    {
                        return dic;
                    }
                    else
                    {
                        zoneIds = areaDetailList.Select(a => a.ZONE_ID).Distinct().ToList();
                        var zoneList = _crud.GetByQuery<zone>(z => z.IS_ACTIVE == "Y" && zoneIds.Contains(z.ZONE_ID));
                        foreach (var zone in zoneList)
                        {
                            dic.Add(zone.ZONE_ID, zone.ZONE_NAME);
                        }
                    }

                    break;
                case "货位":
                case "Location":
                    // Location results are filtered by usage, so with no usage there is nothing to
                    // match and an empty map is returned.
                    if (string.IsNullOrEmpty(locType))
                    {
                        return dic;
                    }
                    if (parentType == type)
                    {
                        locationList = _crud.GetByQuery<location>(l => l.IS_ACTIVE == "Y" && ids.Contains(l.LOC) && locType == l.LOC_USAGE_SC);
                    }
                    else if (parentType == C.R("储区"))
                    {
                        // Only active zones among the parent's ids count, so locations in inactive
                        // zones are left out.
                        var locZoneIds = _crud.GetByQuery<zone>(z => z.IS_ACTIVE == "Y" && ids.Contains(z.ZONE_ID)).Select(z => z.ZONE_ID).ToList();
                        locationList = _crud.GetByQuery<location>(l => l.IS_ACTIVE == "Y" && locZoneIds.Contains(l.ZONE_ID) && locType == l.LOC_USAGE_SC);
                    }
                    else if (parentType == C.R("区域"))
                    {
                        // Area to zone to location: for example area A1 with zones Z1 and Z2 in
                        // area_detail returns every active location of the given usage in Z1 or
                        // Z2.
                        areaDetailList = _crud.GetByQuery<area_detail>(z => ids.Contains(z.AREA_ID));
                        zoneIds = areaDetailList.Select(a => a.ZONE_ID).Distinct().ToList();
                        locationList = _crud.GetByQuery<location>(l => l.IS_ACTIVE == "Y" && zoneIds.Contains(l.ZONE_ID) && locType == l.LOC_USAGE_SC);
                    }

                    foreach (var loc in locationList)
                    {
                        dic.Add(loc.LOC, loc.LOC);
                    }

                    break;
                default:
                    return dic;
            }

            return dic;
        }
        
        /// <summary>
        /// Looks up exactly the given ids as the same kind of object. Only active rows count, and
        /// locations must also have the given usage.
        /// </summary>
        private Dictionary<string, string> GetBySameType(string type, List<string> ids, string locType)
        {
            var dic = new Dictionary<string, string>();
            switch (type)
            {
                case "区域":
                case "Area":
                    var areaList = _crud.GetByQuery<area>(a => a.IS_ACTIVE == "Y" && ids.Contains(a.AREA_ID));
                    foreach (var area in areaList)
                    {
                        dic.Add(area.AREA_ID, area.AREA_NAME);
                    }

                    break;
                case "储区":
                case "Zone":
                    var zoneList = _crud.GetByQuery<zone>(z => z.IS_ACTIVE == "Y" && ids.Contains(z.ZONE_ID));
                    foreach (var zone in zoneList)
                    {
                        dic.Add(zone.ZONE_ID, zone.ZONE_NAME);
                    }

                    break;
                case "货位":
                case "Location":
                    var locList = _crud.GetByQuery<location>(l => l.IS_ACTIVE == "Y" && ids.Contains(l.LOC) && locType == l.LOC_USAGE_SC);
                    foreach (var loc in locList)
                    {
                        dic.Add(loc.LOC, loc.LOC);
                    }

                    break;
                default:
                    return dic;
            }

            return dic;
        }
        
        /// <summary>
        /// Offers every active area, zone or location of the given usage; any other type gives an
        /// empty map.
        /// </summary>
        private Dictionary<string, string> GetTypeValues(string type, string locType)
        {
            var dic = new Dictionary<string, string>();
            switch (type)
            {
                case "区域":
                case "Area":
                    var areaList = _crud.GetByQuery<area>(a => a.IS_ACTIVE == "Y");
                    foreach (var area in areaList)
                    {
                        dic.Add(area.AREA_ID, area.AREA_NAME);
                    }

                    break;
                case "储区":
                case "Zone":
                    var zoneList = _crud.GetByQuery<zone>(z => z.IS_ACTIVE == "Y");
                    foreach (var zone in zoneList)
                    {
                        dic.Add(zone.ZONE_ID, zone.ZONE_NAME);
                    }

                    break;
                case "货位":
                case "Location":
                    var locList = _crud.GetByQuery<location>(l => l.IS_ACTIVE == "Y" && locType == l.LOC_USAGE_SC);
                    foreach (var loc in locList)
                    {
                        dic.Add(loc.LOC, loc.LOC);
                    }

                    break;
                default:
                    return dic;
            }

            return dic;
        }

        /// <summary>
        /// Returns one inventory-view row for the SKU at any of the given locations with quantity
        /// above zero, or null when there is none.
        /// </summary>
        private VInvSkuLocQueryDTO GetSkuInventoryByLocs(string skuId, List<string> locs)
        {
            var searchParameters = new SearchParameters();
            searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "SKU_ID", Method = QueryMethod.Equal, Value = skuId });
            searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "LOC", Method = QueryMethod.In, Value = locs.ToArray() });
            searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "INV_QTY", Method = QueryMethod.Great, Value = 0 });
            return _baseDataEx.GetQueryModeList<vinv_sku_loc, VInvSkuLocQueryDTO>(searchParameters).FirstOrDefault();
        }

        /// <summary>
        /// Unlike GetByType, this applies no IS_ACTIVE filter, so inactive rules of the class are
        /// included.
        /// </summary>
        public List<TallyRuleQueryDTO> GetByTallyRuleByTallyClass(string tallyClass)
        {
            var tallyRuleList = _crud.GetByQuery<tally_rule>(t => t.TALLY_CLASS == tallyClass);
            return WmsAutoMapper.Mapper.Map<List<tally_rule>, List<TallyRuleQueryDTO>>(tallyRuleList);
        }

        /// <summary>
        /// Picks a location for one owner and SKU in this order: a ReturnLoc-usage location where
        /// the SKU has stock, the SKU's RETURN_LOC, its RETURN_ZONE, then a replenishment target of
        /// usage PieceLoc, CasePieceLoc and CaseLoc in turn. It returns an empty string when none
        /// applies.
        /// </summary>
        public string GetLocByTallyRulesAndSku(string ownerId, string skuId)
        {
            var searchParameters = new SearchParameters();
            searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "LOC_USAGE_SC", Method = QueryMethod.Equal, Value = "ReturnLoc" });
            var locList = _baseDataEx.GetQueryModeList<location, LocationQueryDTO>(searchParameters);

            var searchParameters2 = new SearchParameters();
            searchParameters2.QueryModel.Items.Add(new ConditionItem() { Field = "OWNER_ID", Method = QueryMethod.Equal, Value = ownerId });
            searchParameters2.QueryModel.Items.Add(new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.Equal, Value = skuId });
            var model = _baseDataEx.GetQueryModeList<v_sku_list, VSkuListQueryDTO>(searchParameters2).FirstOrDefault();

            // The SKU check runs before any location is chosen, so an unknown owner and SKU pair
            // throws even if stock exists.
            if (model == null)
            {
                throw new BusinessException(string.Format(C.R("Setting_000703"),
                    ownerId, skuId));
            }

            //获取SKU有库存的敏捷货位
            var skuInventory = GetSkuInventoryByLocs(skuId, locList.Select(x => x.LOC).ToList());
            if (skuInventory != null)
            {
                return skuInventory.LOC;
            }

            //返退货位
            if (!string.IsNullOrEmpty(model.RETURN_LOC))
            {
                // Plain return slot of the SKU.
                return model.RETURN_LOC;
            }

            //返退货储区
            if (!string.IsNullOrEmpty(model.RETURN_ZONE))
            {
                // The zone id is returned in the place of a location, so callers may receive a
                // zone rather than a LOC.
                return model.RETURN_ZONE;
            }

            var searchParameters1 = new SearchParameters();
            searchParameters1.QueryModel.Items.Add(new ConditionItem() { Field = "OWNER_ID", Method = QueryMethod.Equal, Value = ownerId });
            searchParameters1.QueryModel.Items.Add(new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.Equal, Value = skuId });
            // All three usages are fetched in one query and then picked in memory in priority
            // order.
            searchParameters1.QueryModel.Items.Add(new ConditionItem() { Field = "TO_LOC_USAGE", Method = QueryMethod.In, Value = new[] { "PieceLoc", "CasePieceLoc", "CaseLoc" } });
            var replenishmentList = _baseDataEx.GetQueryModeList<sku_replenishment, SkuReplenishmentQueryDTO>(searchParameters1);

            //SKU补货库存货位
            var skuReplenishment = replenishmentList.Where(x => x.TO_LOC_USAGE == "PieceLoc").FirstOrDefault();
            if (skuReplenishment != null)
            {
                return skuReplenishment.LOC;
            }

            var caseSkuReplenishment = replenishmentList.Where(x => x.TO_LOC_USAGE == "CasePieceLoc").FirstOrDefault();
            if (caseSkuReplenishment != null)
            {
                return caseSkuReplenishment.LOC;
            }

            var casePieceSkuReplenishment = replenishmentList.Where(x => x.TO_LOC_USAGE == "CaseLoc").FirstOrDefault();
            if (casePieceSkuReplenishment != null)
            {
                return casePieceSkuReplenishment.LOC;
            }

            // An empty string means no location was found.
            return "";
        }

        /// <summary>
        /// Resolves one key to a group number by climbing the hierarchy. Level 0 looks for the key
        /// in location details, level 1 in zone details and level 2 in area details; any other
        /// level returns an empty string. Example: L1 in zone Z1 in area A1, with only an area
        /// detail listing "A1,A2" at group 3, returns "3".
        /// </summary>
        public string GetGroupNumber(int level, string key, List<TallyRuleDetailQueryDTO> ruleDetailList)
        {
            // Location level: the key is expected to be a LOC.
            if (level == 0)
            {
                var tallyRuleDetail = ruleDetailList.Where(x => x.CLASSIFICATION_TYPE == C.R("货位") && !string.IsNullOrEmpty(x.TYPE_VALUE) &&
                                                                                                x.TYPE_VALUE.Split(',').Contains(key)).FirstOrDefault();
                if (tallyRuleDetail != null)
                {
                    return tallyRuleDetail.GROUP_NUMBER.ToString();
                }

                // When the key is not a known location, the same key is tried as a zone id at the
                // next level. This lets a zone id returned as a location still match.
                var location = _baseDataEx.GetEditModel<location, LocationQueryDTO>(key);
                if (location == null)
                {
                    return GetGroupNumber(1, key, ruleDetailList);
                }

                return GetGroupNumber(1, location.ZONE_ID, ruleDetailList);
            }
            else if (level == 1)
            {
                var tallyRuleDetail = ruleDetailList.Where(x => x.CLASSIFICATION_TYPE == C.R("储区") && !string.IsNullOrEmpty(x.TYPE_VALUE) &&
                                                                                                x.TYPE_VALUE.Split(',').Contains(key)).FirstOrDefault();
                if (tallyRuleDetail != null)
                {
                    return tallyRuleDetail.GROUP_NUMBER.ToString();
                }

                // The first area_detail row of the zone decides which area is tried next.
                var areaDetail = _crud.GetByQuery<area_detail>(z => z.ZONE_ID == key).FirstOrDefault();
                if (areaDetail == null)
                {
                    return GetGroupNumber(2, key, ruleDetailList);
                }

                return GetGroupNumber(2, areaDetail.AREA_ID, ruleDetailList);
            }
            else if (level == 2)
            {
                var tallyRuleDetail = ruleDetailList.Where(x => x.CLASSIFICATION_TYPE == C.R("区域") && !string.IsNullOrEmpty(x.TYPE_VALUE) &&
                                                                                                x.TYPE_VALUE.Split(',').Contains(key)).FirstOrDefault();
                if (tallyRuleDetail != null)
                {
                    return tallyRuleDetail.GROUP_NUMBER.ToString();
                }
                // An empty result means no detail at any level lists the key or its parents.
                return "";
            }
            return "";
        }

        /// <summary>
        /// Bulk form of the single-SKU lookup, using a repository resolved from the given context.
        /// The result maps SKU_ID to a location, return zone or replenishment location, and SKUs
        /// with no match are absent. Entries are keyed by SKU only, so owners that share a SKU
        /// share the first answer found.
        /// </summary>
        public ConcurrentDictionary<string, string> GetLocByTallyRulesAndSku(List<string> ownerIds, List<string> skuIds, IWmsWorkContext unity)
        {
            var retSource = new ConcurrentDictionary<string, string>();
            var crud = unity.Resolve<CrudRepositoryBase>();
            // ReturnLoc-usage locations are the only ones considered for the stock check.
            var locList = crud.GetByQuery<location>(x => x.LOC_USAGE_SC == "ReturnLoc").ToList();

            var skuInvList = new List<vinv_sku_loc>();
            if (locList != null && locList.Count > 0)
            {
                var locs = locList.Select(x => x.LOC).ToList();
                skuInvList = crud.GetByQuery<vinv_sku_loc>(x => skuIds.Contains(x.SKU_ID) && locs.Contains(x.LOC) && x.INV_QTY > 0).ToList();
            }

            //获取SKU有库存的敏捷货位
            if (skuInvList != null && skuInvList.Count > 0)
            {
                foreach (var skuInv in skuInvList)
                {
                    // The first stock row met for a SKU wins, and later rows for the same SKU are
                    // ignored.
                    if (!retSource.ContainsKey(skuInv.SKU_ID))
                    {
                        retSource.TryAdd(skuInv.SKU_ID, skuInv.LOC);
                        // Resolved SKUs are removed from the caller's skuIds list, so later
                        // queries only look up the rest and the caller sees its list shrink.
                        skuIds.Remove(skuInv.SKU_ID);
                    }
                }
            }

            // For each remaining SKU, RETURN_LOC is preferred; RETURN_ZONE is used only when
            // RETURN_LOC is empty.
            var vskuList = crud.GetByQuery<v_sku_list>(x => ownerIds.Contains(x.OWNER_ID) && skuIds.Contains(x.SKU_ID)).ToList();
            foreach (var model in vskuList)
            {
                //返退货位
                if (!string.IsNullOrEmpty(model.RETURN_LOC))
                {
                    if (!retSource.ContainsKey(model.SKU_ID))
                    {
                        retSource.TryAdd(model.SKU_ID, model.RETURN_LOC);
                        skuIds.Remove(model.SKU_ID);
                    }
                }
                else//返退货储区
                {
                    if (!string.IsNullOrEmpty(model.RETURN_ZONE) && !retSource.ContainsKey(model.SKU_ID))
                    {
                        retSource.TryAdd(model.SKU_ID, model.RETURN_ZONE);
                        skuIds.Remove(model.SKU_ID);
                    }
                }
            }

            var loc = new List<string>();
            loc.Add("PieceLoc");
            loc.Add("CasePieceLoc");
            loc.Add("CaseLoc");
            // Replenishment rows are only fetched for SKUs still unresolved after the stock and
            // return-slot steps.
            var replenishmentList = crud.GetByQuery<sku_replenishment>(x => ownerIds.Contains(x.OWNER_ID) && skuIds.Contains(x.SKU_ID) && loc.Contains(x.TO_LOC_USAGE)).ToList();

            if (replenishmentList != null && replenishmentList.Any())
            {
                // Rows are grouped per owner and SKU key. In each group the lowest-SEQ_NO PieceLoc
                // row is taken, else the lowest CasePieceLoc row, else the lowest CaseLoc row.
                // ContainsKey keeps the first group processed for a SKU.
                var dictGroup = replenishmentList.GroupBy(p => CommonMethod.GenerateUniqueKey(p.OWNER_ID, p.SKU_ID)).ToDictionary(k => k.Key, v => v.ToList());
                foreach (var item in dictGroup)
                {
                    //SKU补货库存货位
                    var first = item.Value.First();
                    var skuReplenishment = item.Value.Where(x => x.OWNER_ID == first.OWNER_ID && x.SKU_ID == first.SKU_ID && x.TO_LOC_USAGE == "PieceLoc")
                    .OrderBy(o => o.SEQ_NO).FirstOrDefault();
                    if (skuReplenishment != null)
                    {
                        if (!retSource.ContainsKey(first.SKU_ID))
                        {
                            retSource.TryAdd(first.SKU_ID, skuReplenishment.LOC);
                        }
                    }
                    else
                    {
                        var caseSkuReplenishment = item.Value.Where(x => x.OWNER_ID == first.OWNER_ID && x.SKU_ID == first.SKU_ID && x.TO_LOC_USAGE == "CasePieceLoc")
                        .OrderBy(o => o.SEQ_NO).FirstOrDefault();
                        if (caseSkuReplenishment != null)
                        {
                            if (!retSource.ContainsKey(first.SKU_ID))
                            {
                                retSource.TryAdd(first.SKU_ID, caseSkuReplenishment.LOC);
                            }
                        }
                        else
                        {
                            var casePieceSkuReplenishment = item.Value.Where(x => x.OWNER_ID == first.OWNER_ID && x.SKU_ID == first.SKU_ID && x.TO_LOC_USAGE == "CaseLoc")
                           .OrderBy(o => o.SEQ_NO).FirstOrDefault();

                            if (casePieceSkuReplenishment != null)
                            {
                                if (!retSource.ContainsKey(first.SKU_ID))
                                {
                                    retSource.TryAdd(first.SKU_ID, casePieceSkuReplenishment.LOC);
                                }
                            }
                        }
                    }
                }
            }

            return retSource;
        }

        /// <summary>
        /// Maps each key to a group number in passes from specific to broad, and TryAdd keeps the
        /// first group found so a broader match never replaces an earlier one. The passes are: the
        /// key in a location detail, the key in a zone detail, the key's zone in a zone detail, the
        /// key's zone's area in an area detail, and the key in an area detail. Keys still unmatched
        /// get an empty string.
        /// </summary>
        public ConcurrentDictionary<string, string> GetGroupNumber(List<string> locs, List<TallyRuleDetailQueryDTO> ruleDetailList, IWmsWorkContext unity)
        {
            var retSource = new ConcurrentDictionary<string, string>();
            var crud = unity.Resolve<CrudRepositoryBase>();
            var tempList = new List<string>();
            // tempList tracks keys not yet matched; it starts as a copy so the caller's list is
            // not changed by the removals.
            tempList.AddRange(locs);
            foreach (var key in locs)
            {
                var tallyRuleDetail = ruleDetailList.Where(x => x.CLASSIFICATION_TYPE == C.R("货位") && !string.IsNullOrEmpty(x.TYPE_VALUE) &&
                                                                                                x.TYPE_VALUE.Split(',').Contains(key)).FirstOrDefault();
                if (tallyRuleDetail != null)
                {
                    retSource.TryAdd(key, tallyRuleDetail.GROUP_NUMBER.ToString());
                    tempList.Remove(key);
                }
            }

            // Keys listed directly in a zone detail are matched here, which covers return-zone ids
            // passed in as locations.
            var tempListZone = new List<string>();
            foreach (var item in tempList)
            {
                var tallyRuleDetail = ruleDetailList.Where(x => x.CLASSIFICATION_TYPE == C.R("储区") && !string.IsNullOrEmpty(x.TYPE_VALUE) &&
                x.TYPE_VALUE.Split(',').Contains(item)).FirstOrDefault();

                if (tallyRuleDetail != null)
                {
                    retSource.TryAdd(item, tallyRuleDetail.GROUP_NUMBER.ToString());
                    tempListZone.Add(item);
                }
            }

            tempList = tempList.Except(tempListZone).ToList();

            // The remaining keys are looked up as locations; keys that are not LOC values simply
            // find no row.
            var tempLocs = crud.GetByQuery<location>(x => tempList.Contains(x.LOC)).ToList();

            var zoneIds = new ConcurrentDictionary<string, string>();

            // A location whose zone is not in any zone detail is remembered as location to zone,
            // for the area pass.
            foreach (var item in tempLocs)
            {
                var tallyRuleDetail = ruleDetailList.Where(x => x.CLASSIFICATION_TYPE == C.R("储区") && !string.IsNullOrEmpty(x.TYPE_VALUE) &&
                x.TYPE_VALUE.Split(',').Contains(item.ZONE_ID)).FirstOrDefault();

                if (tallyRuleDetail != null)
                {
                    retSource.TryAdd(item.LOC, tallyRuleDetail.GROUP_NUMBER.ToString());
                    tempList.Remove(item.LOC);
                }
                else
                {
                    if (!zoneIds.ContainsKey(item.LOC))
                        zoneIds.TryAdd(item.LOC, item.ZONE_ID);
                }
            }

            // The area pass looks up zones of both kinds: the still-unmatched keys taken as zone
            // ids, and the zones of the remembered locations.
            var unionResult = tempList.Union(zoneIds.Values).ToList();

            if (unionResult != null && unionResult.Count > 0)
            {
                var areaDetails = crud.GetByQuery<area_detail>(z => unionResult.Contains(z.ZONE_ID)).ToList();
                foreach (var item in areaDetails)
                {
                    var tallyRuleDetail = ruleDetailList.Where(x => x.CLASSIFICATION_TYPE == C.R("区域") && !string.IsNullOrEmpty(x.TYPE_VALUE) &&
                x.TYPE_VALUE.Split(',').Contains(item.AREA_ID)).FirstOrDefault();

                    if (tallyRuleDetail != null)
                    {
                        // Every remembered location in the matching zone gets the area's group.
                        // For example, L1 in Z1, with Z1 in A1 and an area detail listing A1 at
                        // group 2, gives L1 the value "2".
                        foreach (var zoneItem in zoneIds)
                        {
                            if (zoneItem.Value == item.ZONE_ID)
                            {
                                retSource.TryAdd(zoneItem.Key, tallyRuleDetail.GROUP_NUMBER.ToString());
                                tempList.Remove(zoneItem.Key);
                            }
                        }
                    }
                }
            }


            // Reassigning the parameter only reuses the name as a scratch list of keys matched
            // directly by area; the caller's list is untouched.
            locs = new List<string>();
            foreach (var item in tempList)
            {
                var tallyRuleDetail = ruleDetailList.Where(x => x.CLASSIFICATION_TYPE == C.R("区域") && !string.IsNullOrEmpty(x.TYPE_VALUE) &&
                x.TYPE_VALUE.Split(',').Contains(item)).FirstOrDefault();

                if (tallyRuleDetail != null)
                {
                    retSource.TryAdd(item, tallyRuleDetail.GROUP_NUMBER.ToString());
                    locs.Add(item);
                }
            }

            // Whatever is still unmatched is stored with an empty group, which GetGroupIdsByDetail
            // turns into "Y1".
            tempList = tempList.Except(locs).ToList();
            foreach (var item in tempList)
            {
                retSource.TryAdd(item, "");
            }
            return retSource;
        }

        /// <summary>
        /// Writes a tally group for every receipt line under one rule. The lines go to BatchProcess
        /// split by DivideEqually into one part, or seven when there are more than 70 lines (100
        /// lines give 7, 70 give 1). Each part is resolved by GetGroupIdsByDetail through
        /// MultiTaskFactory.GetResult, and all updates run in one transaction.
        /// </summary>
        public void GetGroupIdsUpdateDetail(List<v_receipt_detail_list> detailList, List<TallyRuleDetailQueryDTO> ruleDetailList, string tallyRulesId, SCM.RoleManage.DTO.WHConfigQueryDTO wh)
        {
            var threadCount = 1;
            if (detailList.Count > 70)
            {
                threadCount = 7;
            }
            var sourceList = new List<List<v_receipt_detail_list>>();

            var batch = new BatchProcess<v_receipt_detail_list>(null, detailList.Count);
            batch.Reset(detailList);
            batch.DivideEqually(threadCount);
            while (!batch.IsProcessEnd)
            {
                sourceList.Add(batch.GetProcessData());
            }

            // The child container gives the work context the SQL factory needs to build the update
            // statement.
            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var unity = scope.WorkContext as IWmsWorkContext;
                var sqlFactory = SqlFactory.CreateInstance<IInboundSql>(unity);
                var sql = sqlFactory.UpdateTallyGroupSql();

                var actionResult = MultiTaskFactory.GetResult(sourceList, (item, index) =>
                {
                    var dictGroup = GetGroupIdsByDetail(item, ruleDetailList, wh);
                    return dictGroup.Select(x =>
                    {
                        // The map key is "RECEIPT_ID,LINE_ID", split back into its two parts. The
                        // four values are passed by position, so their order is tied to the
                        // statement UpdateTallyGroupSql returns.
                        var keys = x.Key.Split(',');
                        return new object[] { tallyRulesId, x.Value, keys[0], keys[1] };
                    });
                });

                // The update rows are read back through BatchProcess with 500 as its size
                // argument.
                var batchActionResult = new BatchProcess<object[]>(actionResult, 500);
                // Either all updates take effect or none do. On any failure the transaction is
                // rolled back and the unit of work reset, and the error is rethrown as a
                // BusinessException carrying only the original message.
                using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        while (!batchActionResult.IsProcessEnd)
                        {
                            var actionBatch = batchActionResult.GetProcessData();
                            // Each update runs with its values as parameters of the statement's places.
                            foreach (var values in actionBatch) _crud.ExecuteSqlCommand(sql, values);
                        }
                        // The unit of work is committed before the database transaction it runs
                        // inside.
                        _unitofWork.Commit(true);
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        trans.Rollback();
                        _unitofWork.Reset();
                        throw new BusinessException(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Same signature as GetGroupIdsByDetail.
        /// </summary>
        protected delegate ConcurrentDictionary<string, string> GetGroupIdsDelegate(List<v_receipt_detail_list> detailList, List<TallyRuleDetailQueryDTO> ruleDetailList, SCM.RoleManage.DTO.WHConfigQueryDTO wh);

        /// <summary>
        /// Handles one batch: it collects the distinct owners and SKUs, resolves SKU to location
        /// and location to group, then assigns each receipt line a group keyed
        /// "RECEIPT_ID,LINE_ID". It falls back to "Y1" when the SKU has no location, the location
        /// has no entry, or the group is empty.
        /// </summary>
        protected ConcurrentDictionary<string, string> GetGroupIdsByDetail(List<v_receipt_detail_list> batchData, List<TallyRuleDetailQueryDTO> ruleDetailList, SCM.RoleManage.DTO.WHConfigQueryDTO wh)
        {
            var retSource = new ConcurrentDictionary<string, string>();
            var ownerIds = batchData.Select(x => x.OWNER_ID).Distinct().ToList();
            var skuIds = batchData.Select(x => x.SKU_ID).Distinct().ToList();
            // Each batch opens its own child container, so each task works with its own resolved
            // repository.
            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var unity = scope.WorkContext as IWmsWorkContext;
                var locInfos = GetLocByTallyRulesAndSku(ownerIds, skuIds, unity);

                var locationGroups = GetGroupNumber(locInfos.Values.ToList(), ruleDetailList, unity);
                foreach (var item in batchData)
                {
                    string groupId = "";
                    // Lines with the same SKU get the same location and group, even across owners,
                    // because the lookup is keyed by SKU only.
                    if (locInfos.ContainsKey(item.SKU_ID))
                    {
                        var location = locInfos[item.SKU_ID];
                        if (locationGroups.ContainsKey(location))
                        {
                            groupId = locationGroups[location];
                            if (string.IsNullOrEmpty(groupId))
                            {
                                groupId = "Y1";
                            }
                        }
                        else
                        {
                            groupId = "Y1";
                        }
                    }
                    else
                    {
                        groupId = "Y1";
                    }
                    retSource.TryAdd(item.RECEIPT_ID + "," + item.LINE_ID.ToString(), groupId);
                }
            }

            return retSource;
        }
    }
}
