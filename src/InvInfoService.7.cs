/*
 * Plans replenishment work: it decides whether a template limits split quantities, cuts pre-view
 * replenishment rows that exceed a destination location's capacity into smaller rows, and builds
 * and runs the SQL that fetches candidate source inventory. ProcessReplenishmentPre sorts the
 * rows, gets each capacity from CalcLocMaxQty, and inserts the cut-off chunks into the same list
 * just ahead of the row they came from. GetRepInvs resolves any helper the caller did not pass
 * from the work context. It builds a WHERE fragment and two sort strings from constraints,
 * rotation rules or an allocation strategy (via BuildStrategySql), then runs one of several named
 * queries chosen by tracking, lot and SKU mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using Quantum.Framework;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Query;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.ExceptionEx.Extensions;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Other;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.RuleEngine;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Service.Common.Cache;
using System.Data;
using Panda.DynamicWebApi.Attributes;
#region 库存信息

namespace SCM.WMS7.Service
{
    public partial class InvInfoService
    {
        /// <summary>
        /// 是否最大拆分量限制
        /// </summary>
        /// <param name="isLimitMultiRepMax"></param>
        /// <param name="repTemplate"></param>
        /// <returns></returns>
        bool IsLimitMultiRepMax(bool isLimitMultiRepMax, replenishment_template repTemplate)
        {
            // True only when the caller's flag is set and the template's REPLENISHMENT_MODE equals
            // the STD enum name; a null template yields false through the null-conditional.
            if (isLimitMultiRepMax && repTemplate?.REPLENISHMENT_MODE == ReplenishmentMode.STD.ToString())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Changes rows in place (flags, quantities, MAX_WHOLE_QTY) and returns the list; when the
        /// SKU branch runs, the returned list is a new sorted list that also holds the split-off
        /// rows.
        /// </summary>
        List<ReplenishmentPreViewDTO> ProcessReplenishmentPre(replenishment_template template,
            List<ReplenishmentPreViewDTO> replenishmentPrelist, CacheOwnerInfo ownerInfo
            ,ISkuPackService skuPackService)
        {
            // Only SKU-based templates are reshaped; for any other type, or an empty list, the
            // input is returned untouched, and the count check keeps the First() call below from
            // throwing.
            if (replenishmentPrelist.Count > 0 && template.REPLENISHMENT_TYPE == "SkuRep")
            {               

                // Ranking passed as the third sort key on TO_LOC_USAGE, so piece locations sort
                // before case and case-piece locations, which share a rank.
                Dictionary<string, int> typeOrder = new Dictionary<string, int>()
                {
                    {"PieceLoc",1},
                    {"CaseLoc",2},
                    {"CasePieceLoc",2}
                };
                // Destination locations whose existing stock has already been deducted; only the
                // first qualifying row per LOC gets that deduction, and later rows for the same
                // location are sized from the plain limits.
                HashSet<string> firstRep = new HashSet<string>();  
                // Sorting by LOC and SKU_ID first keeps each destination's rows together, which
                // the firstRep check relies on to pick the earliest row per location.
                replenishmentPrelist = replenishmentPrelist.OrderBy(n => n.LOC).ThenBy(n => n.SKU_ID).ThenBy("TO_LOC_USAGE", typeOrder).ToList();
                // Capacity checks and splitting only run when the first row carries ASSIGN_INVS;
                // otherwise the sorted list is returned as is.
                if (replenishmentPrelist.First().ASSIGN_INVS != null)
                {
                    // Maps each oversized row to the chunks cut from it; chunks are inserted only
                    // after the loops, because the list is still being enumerated through the
                    // grouping.
                    Dictionary<ReplenishmentPreViewDTO, List<ReplenishmentPreViewDTO>> splitRepper = new Dictionary<ReplenishmentPreViewDTO, List<ReplenishmentPreViewDTO>>();
                    foreach (var repGroup in replenishmentPrelist.GroupBy(n => n.ASSIGN_INVS))
                    {
                        // When more than one row shares the same ASSIGN_INVS, their piece-location
                        // rows are flagged to restrict task matching.
                        bool isContinuousGroup = repGroup.Count() > 1;

                        foreach (var rep in repGroup)
                        {
                            if (rep.TO_LOC_USAGE == "PieceLoc")
                            {
                                if (isContinuousGroup)
                                {
                                    rep.RESTRICT_MATCH_REP_TASK = true;

                                }
                            }

                            // The setting line is looked up under SKU_OWNER_ID, falling back to
                            // OWNER_ID, and matched on SKU_REP_LINE_ID; a missing line is treated
                            // like any non-Any level and still goes through the capacity checks.
                            sku_replenishment row = ownerInfo.GetSkuReplenishment(rep.SKU_OWNER_ID ?? rep.OWNER_ID, rep.SKU_ID)
                            .FirstOrDefault(n => n.LINE_ID == rep.SKU_REP_LINE_ID);

                            // Rows whose level is AnyBegin or AnyMixed skip splitting and the
                            // whole-quantity limit entirely.
                            if (row == null ||
                                !row.REPLENISHMEN_LEVEL.IsIn
                                (SkuReplenishmenLevel.AnyBegin.Ordinal().ToDigit()
                                , SkuReplenishmenLevel.AnyMixed.Ordinal().ToDigit()))
                            {
                                decimal occupyCaseQty = default(decimal);


                                bool isIncludeLocLow = false;

                                // Only the Mixed level deducts existing destination stock and
                                // computes MAX_WHOLE_QTY; row is non-null inside this branch,
                                // which the later row.TOP_BOTTON_BOUND_UOM_ID access depends on.
                                if (row?.REPLENISHMEN_LEVEL == SkuReplenishmenLevel.Mixed.Ordinal().ToDigit())
                                {
                                    isIncludeLocLow = true;

                                    if (!firstRep.Contains(rep.LOC) && rep.TO_LOC_INVS != null)
                                    {
                                        if (rep.TO_LOC_INVS.Count > 0)
                                        {
                                            firstRep.Add(rep.LOC);

                                            skuPackService.Init(rep.PACK_ID);
                                            var pack = skuPackService.GetPack(row.TOP_BOTTON_BOUND_UOM_ID, true);
                                            if (pack != null)
                                            {
                                                // Existing stock is rounded down to whole packs of
                                                // the bound unit, e.g. 25 on hand with PACK_QTY 10
                                                // gives 20. If that reaches LOC_MAX_QTY it is reset
                                                // to zero, so the deduction never leaves a zero or
                                                // negative capacity.
                                                occupyCaseQty = rep.TO_LOC_INVS.Sum(n => n.INV_QTY);

                                                occupyCaseQty = occupyCaseQty - occupyCaseQty % pack.PACK_QTY.Value;

                                                if (occupyCaseQty >= rep.LOC_MAX_QTY)
                                                {
                                                    occupyCaseQty = default(decimal);
                                                }
                                            }
                                        }
                                    }
                                }

                                // Capacity for this row; CalcLocMaxQty deducts either the occupied
                                // stock or LOC_MIN_QTY from LOC_MAX_QTY.
                                decimal currentMaxQty = CalcLocMaxQty(rep, isIncludeLocLow, occupyCaseQty);

                                if (rep.REP_TASK_QTY > currentMaxQty)
                                {
                                    var firstRepPreSplit = new List<ReplenishmentPreViewDTO>();

                                    // Each pass cuts a full-capacity chunk off the row and
                                    // recomputes the capacity. occupyCaseQty is cleared after the
                                    // first chunk, so only that chunk is reduced by existing
                                    // stock. Example: with LOC_MAX_QTY 100, no minimum, 20
                                    // occupied and REP_TASK_QTY 250, chunks of 80 and 100 are cut
                                    // and the row keeps 70. The loop ends because CalcLocMaxQty
                                    // either returns a positive value or throws.
                                    while (rep.REP_TASK_QTY > (currentMaxQty = CalcLocMaxQty(rep, isIncludeLocLow, occupyCaseQty)))
                                    {
                                        // The chunk is a mapped copy of the row and keeps its
                                        // other fields; both quantities are then moved from the
                                        // row to the chunk, so row and chunks together still total
                                        // the original.
                                        var splitRep = WmsAutoMapper.Mapper.Map<ReplenishmentPreViewDTO, ReplenishmentPreViewDTO>(rep);

                                        splitRep.REP_TASK_QTY = currentMaxQty;
                                        splitRep.REP_QTY = currentMaxQty;
                                        rep.REP_TASK_QTY = rep.REP_TASK_QTY - currentMaxQty;
                                        rep.REP_QTY = rep.REP_QTY - currentMaxQty;

                                        splitRep.RESTRICT_MATCH_REP_TASK = true;
                                        occupyCaseQty = default(decimal);

                                        splitRep.ASSIGN_INVS = rep.ASSIGN_INVS;

                                        firstRepPreSplit.Add(splitRep);
                                    }

                                    splitRepper.Add(rep, firstRepPreSplit);
                                }

                                // For Mixed rows, the room left after this row's task quantity is
                                // stored in whole packs as MAX_WHOLE_QTY.
                                if (isIncludeLocLow)
                                {
                                    // If the split loop ran, occupyCaseQty is already zero here,
                                    // so the room comes from the plain limits.
                                    decimal maxQty = CalcLocMaxQty(rep, isIncludeLocLow, occupyCaseQty);
                                    if (maxQty > rep.REP_TASK_QTY)
                                    {
                                        skuPackService.Init(rep.PACK_ID);
                                        var pack = skuPackService.GetPack(row.TOP_BOTTON_BOUND_UOM_ID, true);

                                        //混合整托限制，补货上限量-任务量，可以补货的上限量作为最大整取量。
                                        decimal? maxWholeQty = maxQty - rep.REP_TASK_QTY;

                                        // Divides by PACK_QTY, or by 1 when no pack is found; e.g.
                                        // room 100, task 70 and PACK_QTY 10 give 3. The result is
                                        // not rounded here, so 35 of room gives 3.5.
                                        maxWholeQty = maxWholeQty / ((pack?.PACK_QTY) == null ? 1 : pack.PACK_QTY);
                                        rep.MAX_WHOLE_QTY = maxWholeQty;
                                    }
                                }
                            }
                        }
                    }
                    // Each recorded row gets its chunks inserted immediately before it via
                    // InsertRange, so the remainder row follows its chunks in the list.
                    while (splitRepper.Count > 0)
                    {
                        var firstSplit = splitRepper.First();
                        var idxSplitReping = replenishmentPrelist.IndexOf(firstSplit.Key);

                        // A recorded row that cannot be found in the list stops the whole process
                        // with a business error naming the SKU, the destination location and the
                        // first assigned source location.
                        if (idxSplitReping < 0)
                        {
                            throw new BusinessException(string.Concat("货品:", firstSplit.Key.SKU_ID, ",至货位:", firstSplit.Key.LOC, ",货位:", firstSplit.Key.ASSIGN_INVS[0].LOC, "拆分补货上限有误"));
                        }
                        replenishmentPrelist.InsertRange(idxSplitReping, firstSplit.Value);
                        splitRepper.Remove(firstSplit.Key);
                    }
                }

            }

            return replenishmentPrelist;
        }

        /// <summary>
        /// Returns how much one row may move into its destination: LOC_MAX_QTY minus either the
        /// occupied stock or the minimum.
        /// </summary>
        decimal CalcLocMaxQty(ReplenishmentPreViewDTO rep, bool isIncludeLocLow, decimal occupyCaseQty)
        {
            // A missing LOC_MAX_QTY counts as zero and is rejected the same way as a non-positive
            // limit.
            var reservedQty = rep.LOC_MAX_QTY.GetValueOrDefault();


            if (reservedQty <= decimal.Zero)
            {
                throw new BusinessException($"货品[{rep.SKU_ID}]补货设置行号[{rep.SKU_REP_LINE_ID}]补货上限必须大于0");
            }

            // Occupied stock takes precedence: when occupyCaseQty is positive, LOC_MIN_QTY is not
            // deducted. Example: max 100 and min 30 give 70, but with 20 occupied the result is
            // 80. Callers pass occupied stock below the maximum, so this path stays positive.
            if (occupyCaseQty > 0)
            {
                reservedQty -= occupyCaseQty;
            }
            else if (rep.LOC_MIN_QTY.GetValueOrDefault() > 0)
            {
                reservedQty -= rep.LOC_MIN_QTY.GetValueOrDefault();
                // A minimum equal to or above the maximum is rejected, e.g. max 100 with min 120
                // throws.
                if (reservedQty <= decimal.Zero)
                {
                    throw new BusinessException($"货品[{rep.SKU_ID}]补货设置行号[{rep.SKU_REP_LINE_ID}]补货上限小于下限");
                }
            }

            return reservedQty;
        }




        /// <summary>
        /// 获取补货的，匹配过滤的，可用的库存
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="item"></param>
        /// <param name="repTemplate"></param>
        /// <returns></returns>
        public List<ReplenishmentRenturnInv> GetRepInvs(List<string> LogList, IWmsWorkContext unity,
            InvFunction invfunction,
            List<constraints_detail> constraintsList,
            ReplenishmentRotationRuleAdapter rotationRuleAdapter,
            InvConditionManager invCondition,
            ReplenishmentPreViewDTO item, replenishment_template repTemplate, sku_replenishment skurep, string templateWhere,List< string> skuIds=null)
        {
            // Every optional helper left null below is loaded or resolved here, so a single call
            // works on its own while callers may pass prepared instances to reuse them.
            CrudRepositoryBase repository = unity.Resolve<CrudRepositoryBase>();
            CacheOwnerInfo ownerInfo = unity.Resolve<CacheOwnerInfo>();

            // With no list passed, constraints are loaded for the setting's CONSTRAINT_ID, or left
            // empty when the setting has none.
            if (constraintsList == null)
            {
                if (string.IsNullOrEmpty(skurep.CONSTRAINT_ID))
                {
                    constraintsList = new List<constraints_detail>();
                }
                else
                {
                    constraintsList = repository.GetByQuery<constraints_detail>(q => q.CONSTRAINT_ID == skurep.CONSTRAINT_ID);
                }
            }
            // 先查补货模板配置的库存查询SQL
            // 组装库存查询条件
            var sql = "";

            // Blank IS_REPLENISHMTN_BYLOT means not by lot; any value other than N selects the lot
            // queries unless TRACKING is set.
            var islot = string.IsNullOrWhiteSpace(repTemplate.IS_REPLENISHMTN_BYLOT) ? "N" : repTemplate.IS_REPLENISHMTN_BYLOT;
            List<ReplenishmentRenturnInv> replenishmentRenturnInvs = null;
            var cacheLotData = unity.Resolve<CacheLotData>();
            var skuPackService = unity.Resolve<ISkuPackService>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            List<string> queryConditions = null;
            string condition = null, strategySorting = null, invSorting = null;
            var fromLocUsage = item.FROM_LOC_USAGE;

            // A newly built adapter sees only this setting's owner (when the cache has it), no
            // waves, this SKU's replenishment settings and the default rule sequence.
            if (rotationRuleAdapter == null)
            {
                rotationRuleAdapter = new ReplenishmentRotationRuleAdapter(unity);
                List<owner> ownerList = new List<owner>();
                if (ownerInfo.GetOwner(skurep.OWNER_ID, false) != null)
                {
                    ownerList.Add(ownerInfo.GetOwner(skurep.OWNER_ID, false));
                }

                rotationRuleAdapter.WaveList = new List<wave>();
                rotationRuleAdapter.OwnerList = ownerList;
                rotationRuleAdapter.SkuReplenishmentList = ownerInfo.GetSkuReplenishment(skurep.OWNER_ID, skurep.SKU_ID);
                rotationRuleAdapter.DefaultMatchSequence = GetRotationRuleSequence(unity);
            }


            if (invCondition == null)
            {
                invCondition = unity.Resolve<InvConditionManager>();

            }

            if (invfunction == null)
            {
                invfunction = unity.Resolve<InvFunction>();
            }

            // The condition manager gets the strategy, the source inventory key and the lot, with
            // the INV_KEY property mapped to the inv_lot_loc_lpn_case table name for the text it
            // produces.
            invCondition.SetConditions(new InvConditionOption()
            {
                ALLOCATE_STRATEGY_ID = skurep.ALLOCATE_STRATEGY_ID,
                INV_KEY = item.FROM_INV_KEY,
                LOT = item.FROM_LOT,
                PROPERY_TABLE_NAME_MAP = new Dictionary<string, string>()
                {
                    { "INV_KEY", "inv_lot_loc_lpn_case" }
                }
            });

            //分配规则筛序
            var rotationRules = rotationRuleAdapter.Get(item, null);

            // condition is a chain of fragments that each start with AND; the constraint filter,
            // location usage and SKU property are appended in turn.
            condition = "";
            if (!string.IsNullOrEmpty(skurep.CONSTRAINT_ID))
            {
                var invlist = constraintsList.Where(q => q.CONSTRAINT_ID == skurep.CONSTRAINT_ID).ToList();
                CommonMethod.InsertLog(LogList, C.R("InvInfoService_000614"), false, skurep.CONSTRAINT_ID);
                //constraints_detail 与wave 条件一样
                condition += invfunction.ConstraintsDetailFilterWhere(invlist);
                CommonMethod.InsertLog(LogList, C.R("InvInfoService_000615"), false, condition);
            }
            if (!string.IsNullOrWhiteSpace(fromLocUsage))
            {
                // Single quotes are doubled because the value is embedded directly in the SQL
                // text.
                condition += string.Format(" AND  LOCATION.LOC_USAGE_SC = '{0}' ", fromLocUsage.Replace("'", "''"));
            }

            #region SKU货品属性
            //检查下发的库存的货品属性，是否为合格或紧急合格
            if (string.IsNullOrEmpty(repTemplate.SKU_PROPERTY))
            {
                // Without a configured property list only OK stock qualifies; otherwise the
                // comma-separated values form an IN list, each with its quotes doubled.
                condition += string.Format(" AND LOT_ATTRIBUTE.SKU_PROPERTY='OK'");
            }
            else
            {
                var skuPropertyStr = string.Join("','", repTemplate.SKU_PROPERTY.Split(',').Select(p => p.Replace("'", "''")));
                condition += string.Format(" AND LOT_ATTRIBUTE.SKU_PROPERTY IN ('{0}')", skuPropertyStr);
            }
            #endregion

            strategySorting = string.Empty;
            invSorting = string.Empty;

            // Rotation rules take precedence over the allocation strategy; their SQL goes into
            // both strategySorting and invSorting, the latter with a leading comma.
            if (rotationRules != null && rotationRules.Count > 0)
            {
                //orderby 分配规则排序


                strategySorting = CommonMethod.RotationRuleList2Sql(rotationRules);
                invSorting = " ," + strategySorting;
                CommonMethod.InsertLog(LogList, C.R("InvInfoService_000616"), false, rotationRules.First().ROTATION_RULE_ID, strategySorting);

            }
            else if (!string.IsNullOrEmpty(skurep.ALLOCATE_STRATEGY_ID))
            {
                // Without rules, the strategy's ORDER_BY text goes only into invSorting, and
                // strategySorting stays empty.
                invSorting = BuildStrategySql(LogList, unity, skurep.ALLOCATE_STRATEGY_ID, item.REP_TASK_QTY.GetValueOrDefault());
            }

            // condition+条件
            condition = SCM.WMS7.Service.Common.Repository.RepositoryCondition.RepositoryConditionUtil.UnionWhere(new List<string>
                {
                    condition,invCondition.GetWhere(), string.IsNullOrWhiteSpace(templateWhere)?null: templateWhere.Substring(templateWhere.IndexOf("AND")+3)
                });


            // The filter above has just been merged with the condition manager's WHERE and with
            // the template filter, of which only the text after its first AND is used; here the
            // rule sort is merged with the condition manager's sort in the same way.
            strategySorting = SCM.WMS7.Service.Common.Repository.RepositoryCondition.RepositoryConditionUtil.UnionSort(
                new List<string> { strategySorting, invCondition.GetSort() });




            // On Oracle, each sort column stripped of ASC or DESC is appended to invSorting unless
            // already present; & evaluates both sides, so IsOracle is always called. A segment
            // with neither keyword yields an empty string, which Contains always finds, so it is
            // not appended.
            if (unitOfWork.DataContext.Database.IsOracle() &
                !string.IsNullOrEmpty(strategySorting))//oracle不可以带有ASC/DESC关键字
            {
                foreach (String s in strategySorting.Split(','))
                {
                    string temp = "";
                    if (s.ToUpper().Contains(" ASC"))
                    {
                        temp = ("," + s.ToUpper().Replace(" ASC", " ")).Trim();
                    }
                    else if (s.ToUpper().Contains(" DESC"))
                    {
                        temp = ("," + s.ToUpper().Replace(" DESC", " ")).Trim();
                    }
                    if (!invSorting.ToUpper().Contains(temp))
                    {
                        invSorting += temp;
                    }
                }
            }

            if (!string.IsNullOrEmpty(strategySorting))
            {
                // The ORDER BY prefix is added only after the Oracle loop, which needs the bare
                // column list.
                strategySorting = string.Format("ORDER BY {0}", strategySorting);
            }
            // When replenishment tasks take up inventory, a list holding one empty condition is
            // passed to the query builder; otherwise it gets null.
            if (invfunction.WhetherReplenishmentTaskesUpInventory(unity, repTemplate))
            {
                queryConditions = new List<string>() { string.Empty };
            }

            #region 生成取库存sql

            CommonMethod.InsertLog(LogList, C.R("InvInfoService_000617"), false, islot);
            // 查询库存
            if (!string.IsNullOrEmpty(repTemplate.TRACKING))
            {
                // Tracking mode uses its own query and serves both a single SKU and a SKU list.
                sql = DBSql.GetRepInvSql("GET_REP_INV_TRACKING_FIELDS", unitOfWork.DataContext.Database, queryConditions, item.OWNER_ID, StringHelper.IsEmpty(skuIds) ? item.SKU_ID : skuIds.GetSqlIn(), condition, invSorting, strategySorting);

                // LPN_ID is read from the split inventory view and every other tracking field from
                // lot attributes; the two column lists replace the #INV_FIELD# and
                // #LOT_ATTR_FIELD# placeholders.
                List<string> tracks = repTemplate.TRACKING.Split(',').ToList();
                List<string> invFields = new List<string>();
                if (tracks.Contains("LPN_ID"))
                {
                    invFields.Add("LPN_ID");
                }
                tracks.Remove("LPN_ID");
                var invFieldSql = CommonMethod.BuildSqlField("INV_LOT_LOC_LPN_CASE", invFields); //等于拆数库存视图
                var lotFieldSql = CommonMethod.BuildSqlField("LOT_ATTRIBUTE", tracks);  //不拆数库存视图

                sql = sql.Replace("#INV_FIELD#", invFieldSql).Replace("#LOT_ATTR_FIELD#", lotFieldSql);

                replenishmentRenturnInvs = CommonMethod.GetDataObjectList<ReplenishmentRenturnInv>(unitOfWork.DataContext, sql);
                foreach (var row in replenishmentRenturnInvs)
                {
                    // Only in tracking mode are empty LPN and case ids replaced with
                    // DataNull.TheNull.
                    if (string.IsNullOrEmpty(row.LPN_ID))
                    {
                        row.LPN_ID = DataNull.TheNull;
                    }
                    if (string.IsNullOrEmpty(row.CASE_ID))
                    {
                        row.CASE_ID = DataNull.TheNull;
                    }
                }
            }
            else if (islot == "N")
            {
                CommonMethod.InsertLog(LogList, C.R("InvInfoService_000618"), false, condition, invSorting, strategySorting);
                #region 不按批次补货

                string commandString =null;



                // A source inventory key with a real LPN selects the LPN query, which takes
                // item.SKU_ID even when skuIds is given.
                if (item?.FROM_INV_KEY != null && !string.IsNullOrEmpty(item.FROM_INV_KEY.LPN_ID.GetRealString()))
                {
                    commandString = DBSql.GetRepInvSql("GET_REP_INV_WITH_LPN", unitOfWork.DataContext.Database, queryConditions, item.OWNER_ID, item.SKU_ID, condition, invSorting, strategySorting);

                }
                else if (skuIds != null)
                {
                    //不按批次，多货品SKU

                    commandString = DBSql.GetRepInvSql("GET_REP_INV_MUTILPLE_SKU", unitOfWork.DataContext.Database, queryConditions, item.OWNER_ID, skuIds.GetSqlIn(), condition, invSorting, strategySorting);
                }
                else
                {
                   
                    commandString = DBSql.GetRepInvSql("GET_REP_INV", unitOfWork.DataContext.Database, queryConditions, item.OWNER_ID, item.SKU_ID, condition, invSorting, strategySorting);
                }
                replenishmentRenturnInvs = CommonMethod.GetDataObjectList<ReplenishmentRenturnInv>(unitOfWork.DataContext, commandString);
                #endregion
            }
            else
            {
                string commandString = null;
                CommonMethod.InsertLog(LogList, C.R("InvInfoService_000619"), false, condition, invSorting, strategySorting);


                // Lot mode picks the multi-SKU or the single-SKU lot query by whether skuIds is
                // given.
                if (skuIds != null)
                {
                    commandString = DBSql.GetRepInvSql("GET_REP_INV_LOT_MUTILPLE_SKU", unitOfWork.DataContext.Database, queryConditions, item.OWNER_ID, skuIds.GetSqlIn(), condition, invSorting, strategySorting);
                }
                else
                {
                    commandString = DBSql.GetRepInvSql("GET_REP_INV_LOT", unitOfWork.DataContext.Database, queryConditions, item.OWNER_ID, item.SKU_ID, condition, invSorting, strategySorting);
                }
                replenishmentRenturnInvs = CommonMethod.GetDataObjectList<ReplenishmentRenturnInv>(unitOfWork.DataContext, commandString);
            }
            return replenishmentRenturnInvs;
            #endregion
        }


        /// <summary>
        /// Returns empty text when the id is empty, when no strategy is found, when it is not
        /// active as Y, or when it has no ORDER_BY.
        /// </summary>
        string BuildStrategySql(List<string> logList, IWmsWorkContext unity, string allocateStrategyId, decimal repTaskQty)
        {
            string strategyOrder = string.Empty;

            if (!string.IsNullOrEmpty(allocateStrategyId))
            {
                logList.Add(C.R("Outbound_000153") + allocateStrategyId);

                var allocateStrategy = CacheMethod.GetAllocateStrategy(allocateStrategyId, unity);
                if (allocateStrategy != null && allocateStrategy.IS_ACTIVE == "Y")
                {
                    if (!string.IsNullOrEmpty(allocateStrategy.ORDER_BY))
                    {
                        if (allocateStrategy.ORDER_BY.Contains("@ALLOCATEDQTY"))
                        {
                            // The placeholder becomes the task quantity's text, and the result is
                            // written back onto the strategy object, so a later call that gets the
                            // same object finds no placeholder left.
                            allocateStrategy.ORDER_BY = allocateStrategy.ORDER_BY.Replace("@ALLOCATEDQTY", repTaskQty.ToString());
                        }

                        strategyOrder = allocateStrategy.ORDER_BY;
                    }
                }
            }

            return strategyOrder;
        }
    }
    #endregion
}
