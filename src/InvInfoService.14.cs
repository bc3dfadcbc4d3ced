/*
 * Narrows replenishment candidates for a replenishment template and declares settings used by
 * outbound allocation. FilterSluggishDays works on an already built result list: for each owner
 * and SKU whose sku_rule sets a nonzero SLUGGISH_DAYS, it finds the newest OT transaction and
 * removes the pair from the list in place when that transaction is older than the allowed days.
 * FilterSkuReplenishmentByLoc and FilterSkuReplenishmentBySku take an IQueryable of
 * sku_replenishment and return it with more Where clauses added. Their area, zone, location and
 * SKU lookups run at once to build ID lists, but the returned query itself is not executed until
 * the caller enumerates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Other;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Service.IService;
using IWorkContext = Quantum.Framework.IWorkContext;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        #region 呼吸时间过滤滞销

        /// <summary>
        /// 呼吸时间过滤滞销
        /// </summary>
        /// <param name="reptemplateModel"></param>
        /// <param name="RepResult"></param>
        /// <param name="LogList"></param>
        private void FilterSluggishDays(replenishment_template reptemplateModel, ref List<ReplenishmentRenturn> RepResult, List<string> LogList, IWmsWorkContext unity)
        {
            // All sku_rule and transaction reads below go through this unit of work's DataContext,
            // using no-tracking queries.
            var crud = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // The filter applies only when there are results, the trimmed mode is "STD" in any
            // letter case, and IS_CONSIDER_SLUGGISH is exactly "Y"; otherwise RepResult is left
            // unchanged.
            if (RepResult.Count > 0 && "STD" == reptemplateModel.REPLENISHMENT_MODE.Trim().ToUpper() && "Y" == reptemplateModel.IS_CONSIDER_SLUGGISH)
            {
                var ownerIds = RepResult.Select(p => p.OWNER_ID).Distinct().ToList();
                var skuIds = RepResult.Select(p => p.SKU_ID).Distinct().ToList();

                // The IDs are joined with "','" only to build the log text; they are not used in a
                // query.
                string owners = string.Join("','", ownerIds);
                string skus = string.Join("','", skuIds);

                CommonMethod.InsertLog(LogList, string.Format(C.R("InvInfoService_000646"), owners, skus));
                // Whether inv_trans_sluggish has any rows decides the source for every SKU: when
                // it is empty, the enum-typed OT rows in inv_trans are read, and otherwise the
                // string "OT" rows in inv_trans_sluggish are read, each with its own date rule.
                int invTransSluggishCount = crud.DataContext.inv_trans_sluggish.Count();

                List<ReplenishmentRenturn> overSluggishDaySkuList = new List<ReplenishmentRenturn>();
                foreach (var itemRes in RepResult)
                {
                    // One sku_rule query runs for each result row, and only the first rule
                    // matching the owner and SKU is used; rows with no rule are kept.
                    var skuModel = crud.DataContext.sku_rule.AsNoTracking().FirstOrDefault(p => p.OWNER_ID == itemRes.OWNER_ID && p.SKU_ID == itemRes.SKU_ID);
                    if (skuModel != null)
                    {
                        // A null SLUGGISH_DAYS turns into an empty string through ToString, so
                        // both null and zero skip the check and the row is kept.
                        if (!string.IsNullOrEmpty(skuModel.SLUGGISH_DAYS.ToString()) && !(skuModel.SLUGGISH_DAYS == 0))
                        {
                            if (invTransSluggishCount <= 0)
                            {
                                //非首次计算
                                var invTrans = crud.DataContext.inv_trans.AsNoTracking().Where(p => p.OWNER_ID == itemRes.OWNER_ID && p.SKU_ID == itemRes.SKU_ID && p.TRANS_TYPE == DTO.Enum.TransType.OT).OrderByDescending(p => p.TRANS_DATE).FirstOrDefault();
                                //如果出行为空也代表也天数允许为无限大
                                if (invTrans != null)
                                {
                                    // Only calendar dates are compared: with a last outbound date
                                    // of the 1st and 30 sluggish days, the limit is the 31st, so
                                    // the row is flagged only when today is the 1st of the next
                                    // month or later.
                                    if (invTrans.TRANS_DATE.GetValueOrDefault().Date.AddDays((double)skuModel.SLUGGISH_DAYS.Value) < System.DateTime.Now.Date)
                                    {
                                        overSluggishDaySkuList.Add(itemRes);
                                    }
                                }
                            }
                            else
                            {
                                //首次计算
                                var invTrans = crud.DataContext.inv_trans_sluggish.AsNoTracking().Where(p => p.OWNER_ID == itemRes.OWNER_ID && p.SKU_ID == itemRes.SKU_ID && p.TRANS_TYPE == "OT").OrderByDescending(p => p.TRANS_DATE).FirstOrDefault();
                                //如果出行为空也代表也天数允许为无限大
                                if (invTrans != null)
                                {
                                    // Here elapsed time is cut to whole days, time of day
                                    // included, and must be strictly greater: 30 days and 23 hours
                                    // counts as 30 and is not flagged with a limit of 30, but 31
                                    // days is.
                                    if (((decimal)(System.DateTime.Now - invTrans.TRANS_DATE.GetValueOrDefault()).Days) > skuModel.SLUGGISH_DAYS)
                                    {
                                        overSluggishDaySkuList.Add(itemRes);
                                    }
                                }
                            }
                        }
                    }
                }
                // The list is always created above, so the null branch never yields "0"; the count
                // is passed as an extra log argument.
                CommonMethod.InsertLog(LogList, string.Format(C.R("InvInfoService_000647"), owners, skus), false, new string[] { overSluggishDaySkuList == null ? "0" : overSluggishDaySkuList.Count.ToString() });

                if (overSluggishDaySkuList != null && overSluggishDaySkuList.Any())
                {
                    // Removal matches on owner and SKU, so every result row with a flagged pair is
                    // removed, including duplicate rows for the same pair.
                    RepResult.RemoveAll(p => overSluggishDaySkuList.Any(o => o.OWNER_ID == p.OWNER_ID && o.SKU_ID == p.SKU_ID));
                }
            }
        }

        #endregion

        #region 按储位条件过滤SKU补货关系档

        /// <summary>
        /// 按储位条件过滤SKU补货关系档
        /// </summary>
        /// <param name="templateModel"></param>
        private IQueryable<sku_replenishment> FilterSkuReplenishmentByLoc(replenishment_template templateModel, IQueryable<sku_replenishment> skurepModelList, IWmsWorkContext unity)
        {
            //储位条件赋值
            var repo = unity.Resolve<CrudRepositoryBase>();
            var defLambda = new DefaultLambdaExpression<sku_replenishment>();

            #region 储位条件过滤 

            //拣货储位类型
            if (!string.IsNullOrEmpty(templateModel.FROM_LOC_USAGE))
            {
                // Values are split on commas and compared as they are, with no trimming, so "A, B"
                // yields " B", which will not match "B".
                var fromLocUsageList = templateModel.FROM_LOC_USAGE.Split(',').ToList();
                skurepModelList = skurepModelList.Where(n => fromLocUsageList.Contains(n.FROM_LOC_USAGE));
            }
            //补货储位类型
            if (!string.IsNullOrEmpty(templateModel.TO_LOC_USAGE))
            {
                var toLocUsageList = templateModel.TO_LOC_USAGE.Split(',').ToList();
                skurepModelList = skurepModelList.Where(n => toLocUsageList.Contains(n.TO_LOC_USAGE));
            }
            //指定补货储位
            if (!string.IsNullOrEmpty(templateModel.TO_LOC_CODE))
            {
                // TO_LOC_CODE and TO_LOC_GROUP filter on exact equality with the row's LOC and
                // LOC_GROUP.
                skurepModelList = skurepModelList.Where(n => n.LOC == templateModel.TO_LOC_CODE);
            }

            //拣货储位群组
            if (!string.IsNullOrEmpty(templateModel.TO_LOC_GROUP))
            {
                skurepModelList = skurepModelList.Where(n => n.LOC_GROUP == templateModel.TO_LOC_GROUP);
            }

            //储位条件
            List<string> zoneList = new List<string>();
            // Zone IDs to include and exclude are gathered from the direct zone settings and from
            // areas, then turned into location codes further down.
            List<string> zoneExceptList = new List<string>();
            //拣货储区补货
            if (!string.IsNullOrEmpty(templateModel.TO_ZONE))
            {
                var zoneKeysList = templateModel.TO_ZONE.Split(',').ToList();
                zoneList.AddRange(zoneKeysList);
            }

            //拣货储区补货排除
            if (!string.IsNullOrEmpty(templateModel.TO_ZONE_EXCEPT))
            {
                var zoneExceptKeysList = templateModel.TO_ZONE_EXCEPT.Split(',').ToList();
                zoneExceptList.AddRange(zoneExceptKeysList);
            }

            //拣货区域补货和拣货区域排除
            if (!string.IsNullOrEmpty(templateModel.TO_AREA))
            {
                var tempAreaList = templateModel.TO_AREA.Split(',').ToList();

                // Areas are resolved to zones through area_detail at once; if the listed areas
                // have no zones, Where(false) empties the whole query instead of dropping the
                // condition.
                var tempzoneKeys = repo.GetByQuery<area_detail>(p => tempAreaList.Contains(p.AREA_ID), true, false).Select(p => p.ZONE_ID).ToList();
                if (tempzoneKeys.Count > 0)
                    zoneList.AddRange(tempzoneKeys);
                else
                    skurepModelList = skurepModelList.Where(n => false);
            }
            if (!string.IsNullOrEmpty(templateModel.TO_AREA_EXCEPT))
            {
                var tempAreaExceptList = templateModel.TO_AREA_EXCEPT.Split(',').ToList();

                var tempzoneKeys = repo.GetByQuery<area_detail>(p => tempAreaExceptList.Contains(p.AREA_ID), true, false).Select(p => p.ZONE_ID).ToList();
                // Excluded areas that resolve to no zones add nothing, so they exclude nothing.
                if (tempzoneKeys.Count > 0)
                    zoneExceptList.AddRange(tempzoneKeys);
            }

            //拣货区域编码补货和拣货区域编码排除
            List<string> locList = new List<string>();
            List<string> locExceptList = new List<string>();
            if (zoneList.Count > 0)
            {
                // Included zones are turned into location codes at once; if those zones hold no
                // locations, locList stays empty and the check below adds no location restriction.
                locList = repo.GetQueryableByQuery<location>(p => zoneList.Contains(p.ZONE_ID)).Select(p => p.LOC).ToList();
            }
            if (zoneExceptList.Count > 0)
            {
                locExceptList = repo.GetQueryableByQuery<location>(p => zoneExceptList.Contains(p.ZONE_ID)).Select(p => p.LOC).ToList();
            }

            // Inclusion is applied before exclusion, so a location in both lists is removed.
            if (locList.Count > 0) skurepModelList = skurepModelList.Where(n => locList.Contains(n.LOC));
            if (locExceptList.Count > 0) skurepModelList = skurepModelList.Where(p => !locExceptList.Contains(p.LOC));

            #endregion

            // The query is returned still unexecuted, with every added condition joined by AND.
            return skurepModelList;
        }

        #endregion

        #region 按SKU特性过滤SKU补货关系档

        /// <summary>
        /// 按SKU特性过滤SKU补货关系档
        /// </summary>
        /// <param name="templateModel"></param>
        /// <param name="skurepModelList"></param>
        private IQueryable<sku_replenishment> FilterSkuReplenishmentBySku(replenishment_template templateModel, IQueryable<sku_replenishment> skurepModelList, IWmsWorkContext unity)
        {
            var repo = unity.Resolve<CrudRepositoryBase>();
            // The SKU query starts from active entries in v_sku_list; each setting that is not
            // blank then narrows it further.
            var tmpSkulist = repo.GetQueryableByQuery<v_sku_list>(n => n.IS_ACTIVE == "Y");
            if (!string.IsNullOrWhiteSpace(templateModel.OWNER_ID)) tmpSkulist = tmpSkulist.Where(n => n.OWNER_ID == templateModel.OWNER_ID);
            if (!string.IsNullOrWhiteSpace(templateModel.SKU_ID)) tmpSkulist = tmpSkulist.Where(n => n.SKU_ID == templateModel.SKU_ID);
            if (!string.IsNullOrWhiteSpace(templateModel.OWNER_INCLUDES))
            {
                var ownerIds = templateModel.OWNER_INCLUDES.Split(',').ToList();
                tmpSkulist = tmpSkulist.Where(n => ownerIds.Contains(n.OWNER_ID));
            }

            if (!string.IsNullOrWhiteSpace(templateModel.OWNER_EXCLUDES))
            {
                var ownerIds = templateModel.OWNER_EXCLUDES.Split(',').ToList();
                tmpSkulist = tmpSkulist.Where(n => !ownerIds.Contains(n.OWNER_ID));
            }

            if (!string.IsNullOrWhiteSpace(templateModel.SKU_GROUP1)) tmpSkulist = tmpSkulist.Where(n => n.SKU_GROUP1 == templateModel.SKU_GROUP1);
            if (!string.IsNullOrWhiteSpace(templateModel.SKU_GROUP1)) tmpSkulist = tmpSkulist.Where(n => n.SKU_GROUP1 == templateModel.SKU_GROUP1);
            if (!string.IsNullOrWhiteSpace(templateModel.SKU_STYLE)) tmpSkulist = tmpSkulist.Where(n => n.SKU_STYLE == templateModel.SKU_STYLE);
            if (!string.IsNullOrWhiteSpace(templateModel.SKU_SPEC)) tmpSkulist = tmpSkulist.Where(n => n.SKU_SPEC == templateModel.SKU_SPEC);

            if (!string.IsNullOrWhiteSpace(templateModel.SKU_CLASS_INCLUDES))
            {
                var skuClass = templateModel.SKU_CLASS_INCLUDES.Split(',').ToList();
                tmpSkulist = tmpSkulist.Where(n => skuClass.Contains(n.SKU_CLASS_ID));
            }
            if (!string.IsNullOrWhiteSpace(templateModel.SKU_CLASS_EXCLUDES))
            {
                var skuClass = templateModel.SKU_CLASS_EXCLUDES.Split(',').ToList();
                tmpSkulist = tmpSkulist.Where(n => !skuClass.Contains(n.SKU_CLASS_ID));
            }
            if (!string.IsNullOrWhiteSpace(templateModel.SKU_CLASS_ID2_INCLUDES))
            {
                var skuClass = templateModel.SKU_CLASS_ID2_INCLUDES.Split(',').ToList();
                tmpSkulist = tmpSkulist.Where(n => skuClass.Contains(n.SKU_CLASS_ID2));
            }
            // Running the SKU query here turns the matching SKUs into two separate ID lists that
            // the replenishment query can use in Contains.
            var tmpSkulistList = tmpSkulist.ToList();
            var totalOwnerIds = tmpSkulistList.Select(n => n.OWNER_ID).Distinct().ToList();
            var skuIds = tmpSkulistList.Select(n => n.SKU_ID).Distinct().ToList();

            // Owner and SKU are checked against separate lists, not as pairs: if the view gives
            // (A,1) and (B,2), a row for owner A and SKU 2 also passes.
            return skurepModelList.Where(n => totalOwnerIds.Contains(n.OWNER_ID) && skuIds.Contains(n.SKU_ID));
        }

        #endregion

        #region 出库单属性

        /// <summary>
        /// 移库服务
        /// </summary>
        public InvMoveServiceNew InvMoveService { get; set; }

        /// <summary>
        /// 轮转规则编码
        /// </summary>
        public string RotationRuleId { get; set; }

        /// <summary>
        /// 分配策略Id
        /// </summary>
        public string ALLOCATE_STRATEGY_ID { get; set; }

        /// <summary>
        /// 库存可用商品库存不足是否继续添加拣货单明细
        /// </summary>
        public bool IsAppendRes { get; set; }


        /// <summary>
        /// 是否使用容器
        /// </summary>
        public bool IsUsedInvPack { get; set; }

        /// <summary>
        /// 存储出库单分配的移库明细信息
        /// </summary>
        public List<inv_move_pick_detail> InvMovePicks { get; set; }

        #endregion

    }
}
