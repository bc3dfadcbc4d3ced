/*
 * Imports a batch of SKU replenishment settings, one row at a time, and returns only the rows that
 * failed. Owners, SKUs and existing replenishment lines are preloaded into a shared owner cache.
 * Locations, rotation rules and pack data are fetched up front in bulk. Rows are then processed
 * per owner and per SKU: each row is validated, its min/max quantities are converted to base
 * units, and it is matched to an existing LINE_ID or given a new one. Matched rows are updated and
 * committed at once; new rows are committed at once too, or collected and bulk-inserted at the end
 * when isBatchInsert is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using System.Data;
using System.Data.SqlClient;
using Quantum.FrameWorkCore.EFEx;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx.QueryProvider;
using System.Net.Http;
using SCM.WMS7.DTO.Other;
using Newtonsoft.Json;
using System.Reflection;
using Quantum.Applications;
using Quantum.Framework;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        public List<SyncResult> SaveSkuReplenishment(string operation, List<SkuReplenishmentEditDTO> importData, bool isBatchInsert = false, IWmsWorkContext unity2 = null)
        {
            // A caller-supplied context takes priority; otherwise the container from
            // Tools.UnityTool is used, and every service and repository below is resolved from it.
            IWmsWorkContext unity;
            if (unity2 == null)
            {
                unity = Tools.UnityTool.GetUnityContainer();
            }
            else
            {
                unity = unity2;
            }

            CacheOwnerInfo cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            ISkuPackService skuPackService = unity.Resolve<ISkuPackService>();
            CrudRepository<owner> crudRepository_owner = unity.Resolve<CrudRepository<owner>>();
            CrudRepository<sku> crudRepository_sku = unity.Resolve<CrudRepository<sku>>();
            CrudRepository<location> crudRepository_location = unity.Resolve<CrudRepository<location>>();
            CrudRepository<rotation_rule> crudRepository_rotation_rule = unity.Resolve<CrudRepository<rotation_rule>>();
            CrudRepository<sku_replenishment> crudRepository_sku_replenishment = unity.Resolve<CrudRepository<sku_replenishment>>();
            CrudRepository<import_setting> crudRepository_import_setting = unity.Resolve<CrudRepository<import_setting>>();
            CrudRepository<import_setting_detail> crudRepository_import_setting_detail = unity.Resolve<CrudRepository<import_setting_detail>>();
            UnitOfWork<scmwmsContext> unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            // With no operation there is no import setting, so no key fields are found below, the
            // key-field line match is skipped, and the INSERT/UPDATE checks get a null setting.
            import_setting importSetting = string.IsNullOrEmpty(operation) ? null : CommonMethod.GetImportSetting(crudRepository_import_setting, crudRepository_import_setting_detail, operation);

            // Each entry is a two-element List<object> holding the offending data and a message;
            // the final projection depends on that shape.
            var errList = new List<object>();

            var LocIds = importData.Select(n => n.LOC).Distinct().ToList();
            var packIds = importData.Select(n => n.PACK_ID).Distinct().ToList();
            var toLocUsages = importData.Where(n => !string.IsNullOrEmpty(n.TO_LOC_USAGE)).Select(n => n.TO_LOC_USAGE).Distinct().ToList();
            // Looked up later per row, so locations are read in one query instead of once per
            // import row.
            var dicLoc = crudRepository_location.GetByQuery(n => LocIds.Contains(n.LOC)).ToDictionary(n => n.LOC, n => n);

            // Candidate locations for each TO_LOC_USAGE in the import. They are grouped into
            // dicLocUsage and used only for the check that another SKU does not already hold the
            // row's location.
            var locs = crudRepository_location.GetByQuery(n => toLocUsages.Contains(n.LOC_USAGE_SC) &&
                     n.IS_ACTIVE == "Y" &&
                     !string.IsNullOrEmpty(n.LOC_VAILDATION) &&
                     n.LOC_VAILDATION.Contains("10") &&
                     (string.IsNullOrEmpty(n.IS_MIXSKU) || n.IS_MIXSKU == "N"));

            var dicLocUsage = locs.GroupBy(n => n.LOC_USAGE_SC).ToDictionary(n => n.Key, n => n.ToList());
            // Per-TO_LOC_USAGE cache of the replenishment rows on that usage's candidate
            // locations. It is filled lazily on first use and extended with every row saved during
            // this import.
            var dicNoquery = new Dictionary<string, List<sku_replenishment>>();

            // Pack ids named in the import are registered with the pack service before any
            // Init/GetPackDetail call below; each owner's SKU packs are registered again inside
            // the owner loop.
            skuPackService.Register2(packIds);

            var rotationRuleIds = importData.Where(n => !string.IsNullOrEmpty(n.ROTATION_RULE_ID)).Select(n => n.ROTATION_RULE_ID).Distinct().ToList();
            // Never left null, so the rotation-rule lookup below can run even when no row names a
            // rule.
            List<rotation_rule> rotationRules = null;
            if (rotationRuleIds.Count > 0)
            {
                rotationRules = crudRepository_rotation_rule.GetByQuery(n => rotationRuleIds.Contains(n.ROTATION_RULE_ID));
            }
            else
            {
                rotationRules = new List<rotation_rule>();
            }

            var group = importData.GroupBy(n => n.OWNER_ID);
            var keyFieldPropertyInfo = new List<PropertyInfo>();
            // Key fields are import-setting details marked both imported and key. Each is matched
            // by exact name to a DTO property; names with no matching property are silently
            // dropped.
            if (importSetting != null && importSetting.import_setting_detail != null && importSetting.import_setting_detail.Count > 0)
            {
                var keyFields = importSetting.import_setting_detail.Where(s => s.IS_IMPORT == "Y" && s.IS_KEY_FIELD == "Y");
                var properties = typeof(SkuReplenishmentEditDTO).GetProperties();
                foreach (var f in keyFields)
                {
                    foreach (var p in properties)
                    {
                        if (f.FIELD_ID == p.Name)
                        {
                            keyFieldPropertyInfo.Add(p); break;
                        }
                    }
                }
            }

            // Loaded only when the system switch is on; otherwise null is passed to
            // FreeNoInvSkuReplenishment.
            List<sku_replenishment> raws = null;

            if (CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10198"))
            {
                raws = crudRepository_sku_replenishment.GetByQuery(p => LocIds.Contains(p.LOC));
            }

            // New entities waiting for the final BatchInsert, each mapped back to its source DTO
            // so a failed batch can report every row it held.
            var dicLinequery = new Dictionary<sku_replenishment, SkuReplenishmentEditDTO>();

            // All owners are added to the cache before the loop, so the GetOwner, GetSku and
            // GetSkuReplenishment calls below read from it.
            cacheOwnerInfo.AddOwners(group.Select(n => n.Key).ToArray());

            foreach (var g in group)
            {
                string ownerId = g.Key;

                var orignals = g.ToList();

                // Rows of one owner are grouped by SKU so that SKUs and their existing
                // replenishment lines are cached once per SKU, not once per row.
                var grps = orignals.GroupBy(p => p.SKU_ID).ToDictionary(k => k.Key, v => v.ToList());

                var skuIds = grps.Keys.ToArray();

                cacheOwnerInfo.AddSkus(ownerId, skuIds);

                cacheOwnerInfo.AddSkuReplenishment(ownerId, skuIds);

                skuPackService.Register2(cacheOwnerInfo.GetSkus(ownerId).Select(n => n.PACK_ID).ToList());

                foreach (var kv in grps)
                {
                    // Every entry returned for this owner/SKU becomes an error that carries the
                    // entry's key. Processing of the SKU's rows still goes on afterwards.
                    var luSkuIds = FreeNoInvSkuReplenishment(ownerId, kv.Key, kv.Value, raws, unity);
                    if (luSkuIds != null && luSkuIds.Any())
                    {
                        foreach (var item in luSkuIds) errList.Add(new List<object> { item.Key, R($"当前货位[{item.Key.LOC}]上货品[{string.Join(",", item.Value)}]仍存在库存,补货设置导入失败!") });
                    }

                    var skuItems = kv.Value;
                    // Existing replenishment lines for this owner/SKU. They serve as the key-field
                    // search set, as the source for LINE_ID reuse or numbering, and for deciding
                    // between insert and update.
                    var originalsItems = cacheOwnerInfo.GetSkuReplenishment(ownerId, kv.Key);

                    foreach (var item in skuItems)
                    {
                        sku_replenishment structure = null;
                        // Runs only when key fields are configured and the SKU already has lines.
                        if (keyFieldPropertyInfo.Count > 0 && originalsItems.Count > 0)
                        {
                            // 根据”指定的键值字段“省略LINE_ID
                            var sp = new SearchParameters();
                            // PageSize is 1 because only the first match is taken.
                            sp.PageInfo.PageSize = 1;
                            foreach (var p in keyFieldPropertyInfo)
                            {
                                var val = p.GetValue(item);
                                if (val != null)
                                {
                                    // Null key values are left out of the condition rather than
                                    // being matched against null. If every key value is null, no
                                    // condition is built and the row falls through to the normal
                                    // LINE_ID handling.
                                    sp.QueryModel.Items.Add(new ConditionItem { Field = p.Name, Method = QueryMethod.Equal, Value = val.ToString() });
                                }
                            }
                            if (sp.QueryModel.Items != null && sp.QueryModel.Items.Count > 0)
                            {
                                structure = originalsItems.AsQueryable().Where(sp.QueryModel).FirstOrDefault();
                                // -1 marks a row whose key fields matched no existing line. Such a
                                // row is later numbered as a new line, after the existing maximum.
                                if (structure == null) item.LINE_ID = -1;
                            }
                        }

                        item.LINE_ID = item.LINE_ID == 0 ? 1 : item.LINE_ID;

                        try
                        {
                            var owner = cacheOwnerInfo.GetOwner(item.OWNER_ID);
                            if (owner == null)
                            {
                                errList.Add(new List<object> { item, string.Format(R("BaseInfoService_000106"), item.OWNER_ID) });
                                // continue inside the try moves on to the next row; the row has
                                // already been recorded as an error.
                                continue;
                            }

                            var sku = cacheOwnerInfo.GetSku(item.OWNER_ID, item.SKU_ID);
                            if (sku == null)
                            {
                                errList.Add(new List<object> { item, string.Format(R("BaseInfoService_000107"), item.OWNER_ID, item.SKU_ID) });
                                continue;
                            }

                            if (string.IsNullOrEmpty(sku.PACK_ID))
                            {
                                errList.Add(new List<object> { item, string.Format(R("BaseInfoService_000108"), item.OWNER_ID, item.SKU_ID) });
                                continue;
                            }

                            location loc = null;
                            if (!string.IsNullOrEmpty(item.LOC))
                            {
                                loc = dicLoc.ContainsKey(item.LOC) ? dicLoc[item.LOC] : null;
                                if (loc == null)
                                {
                                    errList.Add(new List<object> { item, string.Format(R("BaseInfoService_000109"), item.LOC) });
                                    continue;
                                }

                                if (loc.IS_ACTIVE != "Y")
                                {
                                    errList.Add(new List<object> { item, string.Format(R("BaseInfoService_000110"), item.LOC) });
                                    continue;
                                }

                                if (loc.STATUS != "OK")
                                {
                                    errList.Add(new List<object> { item, string.Format(R("BaseInfoService_000111"), item.LOC) });
                                    continue;
                                }

                                // A mismatch is reported only when both the row's target usage and
                                // the location's usage are filled in; if either is blank the check
                                // passes.
                                if (!string.IsNullOrWhiteSpace(item.TO_LOC_USAGE) && !string.IsNullOrWhiteSpace(loc.LOC_USAGE_SC) && loc.LOC_USAGE_SC != item.TO_LOC_USAGE)
                                {
                                    errList.Add(new List<object> { item, string.Format(R("BaseInfoService_000112"), item.LOC, loc.LOC_USAGE_SC, item.TO_LOC_USAGE) });
                                    continue;
                                }
                            }


                            // Pack and owner come from the SKU master record and overwrite
                            // whatever the row supplied.
                            item.PACK_ID = sku.PACK_ID;
                            item.OWNER_ID = sku.OWNER_ID;
                            if (!string.IsNullOrEmpty(item.ROTATION_RULE_ID) && rotationRules.FirstOrDefault(n => n.ROTATION_RULE_ID == item.ROTATION_RULE_ID) == null)
                            {
                                errList.Add(new List<object> { item, string.Format(R("BaseInfoService_000113"), item.ROTATION_RULE_ID) });
                                continue;
                            }

                            if (string.IsNullOrEmpty(item.TOP_BOTTON_BOUND_UOM_ID))
                            {
                                // A blank bound unit defaults to "1"; for that unit a missing pack
                                // detail is not an error, and the quantities are left unscaled.
                                item.TOP_BOTTON_BOUND_UOM_ID = "1";
                            }

                            // Init selects this SKU's pack so that GetPackDetail resolves the unit
                            // id within it; it must run before the lookup.
                            skuPackService.Init(sku.PACK_ID);
                            var packDetail = skuPackService.GetPackDetail(item.TOP_BOTTON_BOUND_UOM_ID);
                            if (item.TOP_BOTTON_BOUND_UOM_ID != "1")
                            {
                                {
                                    if (packDetail == null || (packDetail != null && packDetail.PACK_QTY <= 0))
                                    {
                                        // The message is prefixed with the row's LINE_ID, and one
                                        // of two unit words is chosen depending on whether the
                                        // unit is "3".
                                        errList.Add(new List<object> { item, item.LINE_ID.ToString() + "," + string.Format(R("BaseInfoService_000114"), item.TOP_BOTTON_BOUND_UOM_ID == "3" ? "箱" : "托") });
                                        continue;
                                    }
                                }
                            }

                            if (packDetail != null && packDetail.PACK_QTY > 0)
                            {
                                // Converts both bounds into base units. For example, with PACK_QTY
                                // 12, LOC_MIN_QTY 2 and LOC_MAX_QTY 5 become 24 and 60. The
                                // comparison below therefore uses the converted values.
                                item.LOC_MIN_QTY = CommonMethod.GetDecValue(packDetail.PACK_QTY) * item.LOC_MIN_QTY;
                                item.LOC_MAX_QTY = CommonMethod.GetDecValue(packDetail.PACK_QTY) * item.LOC_MAX_QTY;
                            }

                            if (item.LOC_MIN_QTY > item.LOC_MAX_QTY)
                            {
                                errList.Add(new List<object> { item, item.LINE_ID.ToString() + "," + R("BaseInfoService_000115") });
                                continue;
                            }

                            if (!string.IsNullOrEmpty(item.LOC))
                            {
                                // Locations of the row's target usage. Without a target usage, or
                                // with no candidate location for it, the list is empty and the
                                // conflict check is skipped.
                                var loclist = (!string.IsNullOrEmpty(item.TO_LOC_USAGE) && dicLocUsage.ContainsKey(item.TO_LOC_USAGE) ? dicLocUsage[item.TO_LOC_USAGE] : new List<location>()).Select(s => s.LOC).ToList();
                                if (loclist.Count > 0)
                                {
                                    if (!dicNoquery.ContainsKey(item.TO_LOC_USAGE))
                                    {
                                        // Read with AsNoTracking straight from the context, once
                                        // per target usage; later rows reuse the cached list.
                                        var list = unitOfWork.DataContext.sku_replenishment.AsNoTracking().Where(w => loclist.Contains(w.LOC)).ToList();
                                        dicNoquery.Add(item.TO_LOC_USAGE, list);
                                    }
                                    // A conflict is any line on the same location for a different
                                    // SKU. The owner is not compared, so a line of another owner's
                                    // SKU also blocks the row.
                                    var it = dicNoquery[item.TO_LOC_USAGE].FirstOrDefault(w => w.SKU_ID != item.SKU_ID && w.LOC == item.LOC);

                                    if (it != null)
                                    {
                                        errList.Add(new List<object> { item, string.Format(R("BaseInfoService_000116"), item.LOC, it.OWNER_ID, it.SKU_ID) });
                                        continue;
                                    }
                                }
                            }


                            var originals = originalsItems;
                            // An existing LINE_ID is reused, so the row updates that line instead
                            // of inserting a new one. The match is tried in this order: the
                            // key-field match, then the same LOC, then the same LOC_GROUP, then
                            // the same from/to usage pair. Only the first branch that applies is
                            // used.
                            if (item.LINE_ID != -1)
                            {
                                if (originals != null && originals.Count > 0)
                                {
                                    if (structure != null)
                                    {
                                        item.LINE_ID = structure.LINE_ID;
                                    }
                                    else if (!string.IsNullOrEmpty(item.LOC))
                                    {
                                        var originalItem = originals.FirstOrDefault(d => d.LOC == item.LOC);
                                        if (originalItem != null)
                                        {
                                            item.LINE_ID = originalItem.LINE_ID;
                                        }
                                    }
                                    else if (!string.IsNullOrEmpty(item.LOC_GROUP))
                                    {
                                        var originalItem = originals.FirstOrDefault(d => d.LOC_GROUP == item.LOC_GROUP);
                                        if (originalItem != null) item.LINE_ID = originalItem.LINE_ID;
                                    }
                                    else
                                    {
                                        var originalItem = originals.FirstOrDefault(d => d.FROM_LOC_USAGE == item.FROM_LOC_USAGE && d.TO_LOC_USAGE == item.TO_LOC_USAGE);
                                        if (originalItem != null) item.LINE_ID = originalItem.LINE_ID;
                                    }
                                }
                            }
                            else
                            {
                                item.LINE_ID = originals == null || !originals.Any() ? 1 : originals.Max(a => a.LINE_ID) + 1;
                            }
                            if (!string.IsNullOrEmpty(item.LOC_GROUP))
                            {
                                // The location group is checked only when the database already
                                // holds lines for this owner, SKU and group. The row then fails if
                                // no location carries that group.
                                var sku_repleish = crudRepository_sku_replenishment.GetByQuery(x => x.OWNER_ID == item.OWNER_ID && x.SKU_ID == item.SKU_ID && x.LOC_GROUP == item.LOC_GROUP);
                                if (sku_repleish.ToList().Count > 0)
                                {
                                    var locGroup = crudRepository_location.GetByQuery(d => d.LOC_GROUP == item.LOC_GROUP).ToList();
                                    if (locGroup.Count == 0)
                                    {
                                        errList.Add(new List<object> { item, item.LINE_ID.ToString() + "," + R("BaseInfoService_000117") });
                                        continue;
                                    }
                                }
                            }

                            // The match is searched in the cached lines loaded before the loop. A
                            // row with no match there is inserted, and a matched row is updated.
                            var now = originalsItems.FirstOrDefault(n => n.OWNER_ID == item.OWNER_ID && n.SKU_ID == item.SKU_ID && n.LINE_ID == item.LINE_ID);
                            if (now == null)
                            {
                                CommonMethod.CheckUpdateData("INSERT", importSetting, null, null);

                                now = new sku_replenishment();
                                WmsAutoMapper.Mapper.Map(item, now);
                                AutoFillModelData(now);
                                CommonMethod.ConvertNULL(now, true);
                                // In batch mode the entity is only queued, so it is not yet in the
                                // database when Notify and the dicNoquery update below run.
                                if (isBatchInsert)
                                {
                                    dicLinequery.Add(now, item);
                                }
                                else
                                {
                                    crudRepository_sku_replenishment.Insert(now);
                                    unitOfWork.Commit();
                                }
                                cacheOwnerInfo.Notify(now);
                            }
                            else
                            {
                                var tmpDTO = item;
                                if (!string.IsNullOrEmpty(now.CREATED_BY))
                                {
                                    tmpDTO.CREATED_BY = now.CREATED_BY;
                                }
                                // The stored creator and creation date are carried into the update
                                // so that the import does not overwrite them; a date later than
                                // now is not copied.
                                if (now.CREATED_DATE != null && now.CREATED_DATE != DateTime.MinValue && now.CREATED_DATE <= DateTime.Now)
                                {
                                    tmpDTO.CREATED_DATE = now.CREATED_DATE;
                                }

                                if (importSetting != null)
                                {
                                    // With an import setting, the incoming DTO and a DTO mapped
                                    // from the stored entity go through CheckUpdateData. The
                                    // result, cast back to the DTO type, is what gets mapped onto
                                    // the entity.
                                    tmpDTO = CommonMethod.CheckUpdateData("UPDATE", importSetting, item, WmsAutoMapper.Mapper.Map(now, new SkuReplenishmentEditDTO())) as SkuReplenishmentEditDTO;
                                }
                                WmsAutoMapper.Mapper.Map(tmpDTO, now);
                                AutoFillModelData(now);
                                CommonMethod.ConvertNULL(now, true);
                                crudRepository_sku_replenishment.Update(now);
                                unitOfWork.Commit();
                            }
                            // Adding the saved line to the usage cache lets later rows in the same
                            // import see it in the different-SKU conflict check. The location must
                            // belong to that usage's candidate list.
                            if (!string.IsNullOrEmpty(item.LOC) && !string.IsNullOrEmpty(item.TO_LOC_USAGE) && dicNoquery.ContainsKey(item.TO_LOC_USAGE) && dicLocUsage[item.TO_LOC_USAGE].Any(l => l.LOC == item.LOC))
                            {
                                dicNoquery[item.TO_LOC_USAGE].Add(now);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception during validation, mapping or saving fails only this
                            // row; the loop goes on with the next one.
                            errList.Add(new List<object> { item, ex.Message });
                        }
                    }
                }
            }

            if (dicLinequery.Count > 0)
            {
                try
                {
                    // All queued inserts go through one BatchInsert and one Commit. If either
                    // throws, every queued row is reported with the same message.
                    crudRepository_sku_replenishment.BatchInsert(dicLinequery.Keys.ToArray());
                    unitOfWork.Commit();
                }
                catch (Exception ex)
                {
                    foreach (var item in dicLinequery)
                    {
                        errList.Add(new List<object> { item.Value, ex.Message });
                    }
                }
            }

            // Only failures are returned, each with IS_OK "N". An empty list means that no row
            // recorded an error.
            return errList.Select(n => new SyncResult
            {
                IS_OK = "N",
                DATA = ((List<object>)n)[0],
                ERROR_MSG = Convert.ToString(((List<object>)n)[1])
            }).ToList();
        }
    }
}
