/*
 * Works out replenishment candidates and quantities for a replenishment template. It does this by
 * building SQL condition text from the template's columns and its SKU, location, order and lot
 * filter rows, then running DBSql statements through a ReplenishmentRenturn repository.
 * GetReplenishmentSerachRes builds a stock-side and an order-side condition, queries each side,
 * and merges the rows by owner and SKU according to the template mode. GetTemplateWhere rebuilds
 * only the stock-side condition. The quantity methods fill the numbered slots of named DBSql
 * statements through QueryRepQty, passing line values as @parameters. Literal values inlined into
 * condition text pass through EscapeRepSqlValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.Configration.IService;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service.Client;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.CachedCenter;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Service.Common;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.WDTO.Receive;
using Quantum.FrameWorkCore.Common;
using SCM.WMS7.Model.Util;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Service.Receiving;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Service.Outbound;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using static SCM.WMS7.Service.Common.DBSql;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Reflection;
using SCM.WMS7.DTO.Other;
using Quantum.Framework;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvFunction : BaseService
    {
        /// <summary>
        /// ordersqlWhere作为出参，是满足补货模板的订单语句
        /// </summary>
        /// <param name="reptemplateModel"></param>
        /// <returns></returns>
        public List<ReplenishmentRenturn> GetReplenishmentSerachRes(IWmsWorkContext unity, replenishment_template reptemplateModel, List<string> LogList, out string ordersqlWhere, List<string> orderIds = null, List<sku_replenishment> skuRepModelList = null)
        {
            var dal_SkuFilter = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<replenishment_sku_filter>>();
            var dal_LocFilter = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<replenishment_location_filter>>();
            var dal_OrderFilter = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<replenishment_order_filter>>();
            // The lot filters come from the untyped base repository and its generic GetByQuery,
            // while the other filter kinds use typed repositories.
            var dal_LotFilter = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            var outCommon = unity.Resolve<OutboundCommonMethod>();
            // The unit of work only supplies the EF Database facade that DBSql needs to shape its
            // statements; the rows themselves come back through repo.SqlQuery.
            var db = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
            var repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<ReplenishmentRenturn>>();
            try
            {
                // The out parameter is assigned before the null check, so a null template still
                // returns with ordersqlWhere set to an empty string.
                ordersqlWhere = "";
                CommonMethod.InsertLog(LogList, C.R("Inv_000122"), false);
                if (reptemplateModel == null)
                {
                    return new List<ReplenishmentRenturn>();
                }
                var Reptemplateid = reptemplateModel.REPLENISHMENT_TEMPLATE_ID;

                CommonMethod.InsertLog(LogList, C.R("Inv_000123"), false);
                // Each filter table is read by template id and its row count is logged; an empty
                // list adds nothing to the condition text.
                var repSkuFilter = dal_SkuFilter.GetByQuery(q => q.REPLENISHMENT_TEMPLATE_ID == Reptemplateid).ToList();

                CommonMethod.InsertLog(LogList, C.R("Inv_000124"), false, repSkuFilter.Count.ToString());
                var repLocFilter = dal_LocFilter.GetByQuery(q => q.REPLENISHMENT_TEMPLATE_ID == Reptemplateid).ToList();

                CommonMethod.InsertLog(LogList, C.R("Inv_000125"), false, repLocFilter.Count.ToString());
                var repOrderFilter = dal_OrderFilter.GetByQuery(q => q.REPLENISHMENT_TEMPLATE_ID == Reptemplateid).ToList();

                CommonMethod.InsertLog(LogList, C.R("Inv_000126"), false, repOrderFilter.Count.ToString());

                var repLotFilter = dal_LotFilter.GetByQuery<replenishment_lot_filter>(q => q.REPLENISHMENT_TEMPLATE_ID == Reptemplateid).ToList();
                CommonMethod.InsertLog(LogList, C.R($"查询补货模板库存批次约束条件,数量:{ repLotFilter.Count}"), false);
                // Each RenRepSearchWhere call gets the text built so far. A column that already
                // has an IN or NOT IN condition from an earlier table is skipped for later tables.
                // So when INV_LOT_LOC_LPN_CASE already holds SKU_ID IN (...), the SKU table adds
                // no SKU_ID condition.
                var sqlInvWhere = RenRepSearchWhere<inv_lot_loc_lpn_case>(reptemplateModel, false, true);
                sqlInvWhere += RenRepSearchWhere<sku>(reptemplateModel, false, true, sqlInvWhere);
                sqlInvWhere += RenRepSearchWhere<location>(reptemplateModel, false, true, sqlInvWhere);
                sqlInvWhere += RenRepSearchWhere<area_detail>(reptemplateModel, false, true, sqlInvWhere);
                sqlInvWhere += RenRepSearchWhere<sku_rule>(reptemplateModel, false, true, sqlInvWhere);
                // The filter-row and lot fragments begin with their own " AND " (or are empty), so
                // they can be appended directly to the template-column conditions.
                sqlInvWhere += RenRepSkuFilterWhere(repSkuFilter);
                sqlInvWhere += RenRepLocFilterWhere(repLocFilter);
                
                sqlInvWhere += GenerateReplenishmentTemplateLotFilterWhere(repLotFilter,reptemplateModel);

                // The order side restarts from an empty string. It keeps only the order columns of
                // the template (IsOrderWhere=true) and applies them to the shipping order, trading
                // partner and wave detail tables.
                var sqlOrderWhere = RenRepSearchWhere<shipping_order>(reptemplateModel, true, true);
                sqlOrderWhere += RenRepSearchWhere<shipping_trade_partner>(reptemplateModel, true, true, sqlOrderWhere);
                sqlOrderWhere += RenRepSearchWhere<wave_detail>(reptemplateModel, true, true, sqlOrderWhere);
                sqlOrderWhere += RenRepOrderFilterWhere(repOrderFilter);
                if (orderIds != null && orderIds.Count > 0)
                {
                    // Given ids go through EscapeRepSqlValue and are joined into one quoted IN
                    // list; for ids a and b' this gives IN ('a','b''').
                    sqlOrderWhere += string.Format(" AND SHIPPING_ORDER.SHIPPING_ORDER_ID IN ('{0}') ", string.Join("','", orderIds.Select(EscapeRepSqlValue)));
                    CommonMethod.InsertLog(LogList, C.R("Inv_000127"), false, string.Join(",", orderIds));
                }
                // The caller gets the finished order condition, including the id list, so it can
                // reuse it for later order-side statements such as the quantity queries.
                ordersqlWhere = sqlOrderWhere;
                CommonMethod.InsertLog(LogList, C.R("Inv_000128"), false, sqlInvWhere, sqlOrderWhere);

                CommonMethod.InsertLog(LogList, C.R("Inv_000129"), false);
                var templateResult = false;//是否有匹配的补货项
                var invRepResult = new List<ReplenishmentRenturn>();
                var orderRepResult = new List<ReplenishmentRenturn>();
                // The stock side runs in STD mode even with no inventory condition. In any other
                // mode it runs only when some stock condition exists. The mode is trimmed and
                // upper-cased first, so " std" also counts as STD.
                if (reptemplateModel.REPLENISHMENT_MODE.Trim().ToUpper() == "STD" || !string.IsNullOrWhiteSpace(sqlInvWhere))
                {
                    templateResult = true;//因为按库存面向产生或者是库存面向的补货模式，那么是有匹配的补货项的。
                    // When SKU replenishment rows are given, the stock query result is cut down to
                    // their owner/SKU pairs; otherwise every row the condition matches is kept.
                    if (skuRepModelList != null && skuRepModelList.Any())
                    {
                        invRepResult = GetReplenishmentRenturn(unity, reptemplateModel, db.DataContext.Database, skuRepModelList, new[] { sqlInvWhere });
                    }
                    else
                        invRepResult = repo.SqlQuery(GetRepInvSql(reptemplateModel.REPLENISHMENT_MODE, db.DataContext.Database, 1, sqlInvWhere), null);
                    CommonMethod.InsertLog(LogList, C.R("Inv_000130"), false, invRepResult.Count.ToString());
                }
                // ORDER mode uses the GetRepOrderSqlNew statement. Other modes reach the order
                // query only when an order condition exists, and then use GetRepOrderSql with the
                // mode.
                if (reptemplateModel.REPLENISHMENT_MODE.Trim().ToUpper() == "ORDER" || !string.IsNullOrWhiteSpace(sqlOrderWhere))
                {
                    if (reptemplateModel.REPLENISHMENT_MODE.Trim().ToUpper() == "ORDER")
                        orderRepResult = repo.SqlQuery(GetRepOrderSqlNew(db.DataContext.Database, sqlOrderWhere), null);
                    else
                        orderRepResult = repo.SqlQuery(GetRepOrderSql(reptemplateModel.REPLENISHMENT_MODE, db.DataContext.Database, sqlOrderWhere), null);
                    CommonMethod.InsertLog(LogList, C.R("Inv_000131"), false, orderRepResult.Count.ToString());
                }
                var RepResult = new List<ReplenishmentRenturn>();
                // In ORDER mode only order-side rows reach the result, and an order row stays only
                // when the stock side has a row with the same OWNER_ID and SKU_ID. The one
                // exception is a template with no stock condition (templateResult false) in the
                // second branch.
                if (reptemplateModel.REPLENISHMENT_MODE.Trim().ToUpper() == "ORDER")
                {
                    //1.补货模式为订单面向    相同货主的补货数量是同一个库，取最小值
                    if (invRepResult.Count >= orderRepResult.Count)//库存面向数据大于订单面向
                    {
                        // Order rows with an inventory row of the same OWNER_ID and SKU_ID are
                        // added once, even when several inventory rows share that owner and SKU.
                        invRepResult.ForEach(a =>
                        {
                            var resultInvOrder = orderRepResult.Where(x => x.OWNER_ID == a.OWNER_ID && x.SKU_ID == a.SKU_ID).ToList();
                            if (resultInvOrder != null && resultInvOrder.Count() > 0)
                            {
                                foreach (var b in resultInvOrder)
                                {
                                    if (!RepResult.Contains(b))
                                        RepResult.Add(b);
                                }
                            }
                        });
                    }
                    else//订单面向大于库存面向
                    {
                        // templateResult is false only when the mode is not STD and the inventory
                        // condition is empty. In that case no stock query ran, so every order row
                        // is taken unfiltered.
                        if (!templateResult)
                        {
                            RepResult.AddRange(orderRepResult);
                        }
                        else
                        {
                            orderRepResult.ForEach(a =>
                            {
                                // Any() stops at the first stock row for the owner/SKU, so each
                                // order row is added at most once here.
                                var resultInvOrder = invRepResult.Any(x => x.OWNER_ID == a.OWNER_ID && x.SKU_ID == a.SKU_ID);
                                if (resultInvOrder)
                                {
                                    RepResult.Add(a);
                                }
                            });
                        }

                    }
                }
                else if (invRepResult.Count > 0 && orderRepResult.Count > 0) //2.面向库存 相同货主的补货数量是订单数据库  相同的数据累加
                {
                    // Without ORDER mode and with rows on both sides, the result takes rows of the
                    // smaller side that match the larger side. There is no de-duplication, so a
                    // row repeats once per match. For example, stock rows A and B for (o1,s1) and
                    // one order row X give 2 >= 1, and X is added twice.
                    if (invRepResult.Count >= orderRepResult.Count)//库存面向数据大于订单面向
                    {
                        invRepResult.ForEach(a =>
                        {
                            var resultInvOrder = orderRepResult.Where(x => x.OWNER_ID == a.OWNER_ID && x.SKU_ID == a.SKU_ID).ToList();
                            if (resultInvOrder != null && resultInvOrder.Count > 0)
                            {
                                foreach (var b in resultInvOrder)
                                {
                                    RepResult.Add(b);
                                }
                            }
                        });
                    }
                    else//订单面向大于库存面向
                    {

                        // Here the order side is larger, so stock rows are collected for each
                        // order row, and a stock row repeats once for each order row it matches.
                        orderRepResult.ForEach(a =>
                        {
                            var resultInvOrder = invRepResult.Where(x => x.OWNER_ID == a.OWNER_ID && x.SKU_ID == a.SKU_ID).ToList();
                            if (resultInvOrder != null && resultInvOrder.Count() > 0)
                            {
                                foreach (var b in resultInvOrder)
                                {
                                    RepResult.Add(b);
                                }
                            }
                        });
                    }
                }
                else
                {
                    // With one side empty the result is the other side's list itself, not a copy;
                    // if both sides are empty it stays the new empty list. When both are non-empty
                    // this branch is not reached.
                    if (invRepResult.Count > 0)
                    {
                        RepResult = invRepResult;
                    }
                    if (orderRepResult.Count > 0)
                    {
                        RepResult = orderRepResult;
                    }
                }
                // Only ORDER templates with a positive PRIORITY stamp it, as text, on every
                // returned row; other rows keep whatever PRIPRITY the query produced.
                if (reptemplateModel.PRIORITY > 0 && reptemplateModel.REPLENISHMENT_MODE.Trim().ToUpper() == "ORDER")
                {
                    var priority = reptemplateModel.PRIORITY.ToString();
                    foreach(var repres in RepResult)
                    {
                        repres.PRIPRITY = priority;
                    }
                }
                return RepResult;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 补货模板库存条件: the inventory condition of the replenishment template, built as GetReplenishmentSerachRes builds
        /// its stock-side condition (the template's inventory, SKU, location, area and SKU-rule columns, then its SKU,
        /// location and lot filter rows).
        /// </summary>
        public string GetTemplateWhere(IWmsWorkContext unity, replenishment_template reptemplateModel)
        {
            // Unlike GetReplenishmentSerachRes, there is no null check and no logging here. A
            // template with an empty REPLENISHMENT_TEMPLATE_ID still gets its filter-row
            // fragments, since only RenRepSearchWhere returns empty for it.
            var templateId = reptemplateModel.REPLENISHMENT_TEMPLATE_ID;
            var repSkuFilter = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<replenishment_sku_filter>>().GetByQuery(q => q.REPLENISHMENT_TEMPLATE_ID == templateId).ToList();
            var repLocFilter = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<replenishment_location_filter>>().GetByQuery(q => q.REPLENISHMENT_TEMPLATE_ID == templateId).ToList();
            var repLotFilter = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>().GetByQuery<replenishment_lot_filter>(q => q.REPLENISHMENT_TEMPLATE_ID == templateId).ToList();
            var sqlInvWhere = RenRepSearchWhere<inv_lot_loc_lpn_case>(reptemplateModel, false, true);
            sqlInvWhere += RenRepSearchWhere<sku>(reptemplateModel, false, true, sqlInvWhere);
            sqlInvWhere += RenRepSearchWhere<location>(reptemplateModel, false, true, sqlInvWhere);
            sqlInvWhere += RenRepSearchWhere<area_detail>(reptemplateModel, false, true, sqlInvWhere);
            sqlInvWhere += RenRepSearchWhere<sku_rule>(reptemplateModel, false, true, sqlInvWhere);
            sqlInvWhere += RenRepSkuFilterWhere(repSkuFilter);
            sqlInvWhere += RenRepLocFilterWhere(repLocFilter);
            sqlInvWhere += GenerateReplenishmentTemplateLotFilterWhere(repLotFilter, reptemplateModel);
            return sqlInvWhere;
        }

        /// <summary>
        /// 是否补货任务占用库存: read from the template's REPLENISHMENT_EDIT_SETTING (IsNeedAllocatedInv: a prohibit-edit template
        /// replenishes from allocated inventory, so its tasks hold that stock); with no template, whether any active template is set so.
        /// </summary>
        public bool WhetherReplenishmentTaskesUpInventory(IWmsWorkContext unity, replenishment_template repTemplate = null)
        {
            if (repTemplate != null)
                return repTemplate.IsNeedAllocatedInv();
            // Active templates are those with IS_ACTIVE "Y". AsEnumerable moves the
            // IsNeedAllocatedInv test into memory because it is a C# method, so all active
            // templates are loaded. The answer is true if any one of them needs allocated
            // inventory.
            return unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<replenishment_template>>().GetQueryableByQuery(n => n.IS_ACTIVE == "Y", true)
                .AsEnumerable().Any(n => n.IsNeedAllocatedInv());
        }

        /// <summary>
        /// 补货数量: the need of one SKU replenishment line from DBSql NEW_SKU_REPLENISHMENT (stock at the line's location) or, with
        /// isRepQty, NEW_REPLENISHMENT_QTY (open tasks only), their _ORDER forms for ORDER templates. {0} narrows the open tasks to the
        /// line's location, {1} selects the line (and the owner's stock at its location), {2} is the template's order condition, {3} the
        /// quantity (STD: up to LOC_MAX_QTY as the SKU_REPLENISHMENT SQL computes it; ORDER: the open order quantity not covered), {4} the
        /// stock at the line's location, {5}/{6} the stock-up lines and tasks of the owner/SKU (stock-up forms).
        /// </summary>
        public List<ReplenishmentRenturn> GetRepQtySerachRes(IWmsWorkContext unity, sku_replenishment skuRep, replenishment_template repTemplate, string ownerId, string orderWhere, List<string> logList, bool isRepQty = false)
        {
            // The null-conditional makes a template with no mode take the STD expressions instead
            // of throwing.
            var isOrder = repTemplate.REPLENISHMENT_MODE?.Trim().ToUpper() == "ORDER";
            string repQty;
            // The expression text fills slot {3}. ORDER without isRepQty: O_QTY 50, available 10
            // and open tasks 5 give 50-(10+5)=35. STD without isRepQty, with LOC_MIN_QTY 20 and
            // LOC_MAX_QTY 100: 10+5=15 is <= 20, so REP_QTY=100-15=85. At 25 the result would be
            // 0. The isRepQty forms drop the available stock and count only task quantities.
            if (isOrder)
                repQty = isRepQty ? "IFNULL(B.O_QTY,0)-SUM(IFNULL(REPLENISHMENT.REP_TASK_QTY,0))"
                    : "IFNULL(B.O_QTY,0)-(SUM(VINV_LOT_LOC_LPN_CASE.AVAILABLE_QTY)+IFNULL(A.REP_TASK_QTY,0))";
            else
                repQty = isRepQty ? "CASE WHEN SUM(IFNULL(REPLENISHMENT.REP_TASK_QTY,0))<= SKU_REPLENISHMENT.LOC_MIN_QTY THEN SKU_REPLENISHMENT.LOC_MAX_QTY-(SUM(IFNULL(REPLENISHMENT.REP_TASK_QTY,0))) ELSE 0 END AS REP_QTY"
                    : "CASE WHEN (SUM(VINV_LOT_LOC_LPN_CASE.AVAILABLE_QTY)+IFNULL(A.REP_TASK_QTY,0))<= SKU_REPLENISHMENT.LOC_MIN_QTY THEN SKU_REPLENISHMENT.LOC_MAX_QTY-(SUM(VINV_LOT_LOC_LPN_CASE.AVAILABLE_QTY)+IFNULL(A.REP_TASK_QTY,0)) ELSE 0 END AS REP_QTY";
            // The statement name is composed from the two switches, for example an ORDER template
            // without isRepQty reads "NEW_SKU_REPLENISHMENT_ORDER".
            var sqlName = (isRepQty ? "NEW_REPLENISHMENT_QTY" : "NEW_SKU_REPLENISHMENT") + (isOrder ? "_ORDER" : "");
            return QueryRepQty(unity, sqlName, skuRep, ownerId, orderWhere, logList, isRepQty, repQty);
        }

        /// <summary>
        /// 备货补货数量: GetRepQtySerachRes for a wave's stock-up (DBSql SKU_REPLENISHMENT_STOCKUP_ORDER / REPLENISHMENT_QTY_STOCKUP_ORDER:
        /// the stock at the line's location less what open stock-up lines hold). invWhere (the template's inventory condition over
        /// INV_LOT_LOC_LPN_CASE/SKU/LOCATION) has no place in these statements: the line already fixes owner, SKU and location.
        /// </summary>
        public List<ReplenishmentRenturn> GetRepQtySerachResStockup(IWmsWorkContext unity, sku_replenishment skuRep, replenishment_template repTemplate, string ownerId, string orderWhere, List<string> logList, string invWhere, bool isRepQty = false)
        {
            // The non-task form is O_QTY minus (stock left after stock-up holds, floored at 0)
            // minus open tasks. For example, O_QTY 40, available 30, stock-up 10 and tasks 5 give
            // 40-(20+5)=15. With stock-up 35 the stock term is floored to 0, giving 40-5=35. The
            // task form adds STOCKUP_QTY to the order quantity and subtracts only task quantities.
            var repQty = isRepQty ? "(IFNULL(B.O_QTY,0)+IFNULL(B.STOCKUP_QTY,0))-SUM(IFNULL(REPLENISHMENT.REP_TASK_QTY,0))"
                : "IFNULL(B.O_QTY,0)-((CASE WHEN SUM(IFNULL(VINV_LOT_LOC_LPN_CASE.AVAILABLE_QTY,0)-IFNULL(D.STOCKUP_QTY,0))>0 THEN SUM(IFNULL(VINV_LOT_LOC_LPN_CASE.AVAILABLE_QTY,0)-IFNULL(D.STOCKUP_QTY,0)) ELSE 0 END)+IFNULL(A.REP_TASK_QTY,0))";
            return QueryRepQty(unity, isRepQty ? "REPLENISHMENT_QTY_STOCKUP_ORDER" : "SKU_REPLENISHMENT_STOCKUP_ORDER", skuRep, ownerId, orderWhere, logList, isRepQty, repQty);
        }

        /// <summary>The {0}-{6} conditions of the replenishment quantity statements (values as @parameters) and the query.</summary>
        private List<ReplenishmentRenturn> QueryRepQty(IWmsWorkContext unity, string sqlName, sku_replenishment skuRep, string ownerId, string orderWhere, List<string> logList, bool isRepQty, string repQty)
        {
            // Without a LOC on the line, the location conditions drop out, so tasks and stock are
            // counted across all locations for the owner and SKU.
            var hasLoc = !string.IsNullOrEmpty(skuRep.LOC);
            var taskWhere = hasLoc ? " AND REPLENISHMENT.TO_LOC = @repLoc " : "";
            var lineWhere = " AND SKU_REPLENISHMENT.OWNER_ID = @repSkuOwnerId AND SKU_REPLENISHMENT.SKU_ID = @repSkuId AND SKU_REPLENISHMENT.LINE_ID = @repLineId ";
            // Only the stock-based statements get inventory owner and location conditions; the
            // task-only forms (isRepQty) are given just the line selection.
            if (!isRepQty)
                lineWhere += " AND VINV_LOT_LOC_LPN_CASE.OWNER_ID = @invOwnerId " + (hasLoc ? " AND VINV_LOT_LOC_LPN_CASE.LOC = @repLoc " : "");
            // "1=1" keeps slot {4} a valid predicate when there is no location, because the
            // statement places it where a condition is required.
            var stockWhere = hasLoc ? "VINV.LOC = @repLoc" : "1=1";
            // The stock-up lines are matched on the passed ownerId, which can differ from the
            // line's own OWNER_ID bound as @repSkuOwnerId.
            var stockupWhere = " AND ssd.OWNER_ID = @invOwnerId AND ssd.SKU_ID = @repSkuId ";
            var db = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
            // The arguments fill slots {0} to {6} in order, and taskWhere appears twice: as {0}
            // for open tasks and as {6} for the stock-up tasks. A null orderWhere becomes an empty
            // string.
            var sql = DBSql.GetRepInvSql(sqlName, db.DataContext.Database, 1, taskWhere, lineWhere, orderWhere ?? "", repQty, stockWhere, stockupWhere, taskWhere);
            CommonMethod.InsertLog(logList, C.R("Inv_000128"), false, lineWhere, orderWhere ?? "");
            // All line values are bound as parameters rather than inlined. @repLoc is still bound
            // as null when no location condition uses it.
            return unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<ReplenishmentRenturn>>().SqlQuery(sql,
                new { repLoc = skuRep.LOC, repSkuOwnerId = skuRep.OWNER_ID, repSkuId = skuRep.SKU_ID, repLineId = skuRep.LINE_ID, invOwnerId = ownerId });
        }

        /// <summary>
        /// The stock-side replenishment candidates (GetRepInvSql, as the query without SKU replenishment rows runs it) under each given condition, kept to the owner/SKU pairs of the given SKU replenishment rows.
        /// </summary>
        private List<ReplenishmentRenturn> GetReplenishmentRenturn(IWmsWorkContext unity, replenishment_template reptemplateModel, Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade database, List<sku_replenishment> skuRepModelList, string[] sqlInvWheres)
        {
            var repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<ReplenishmentRenturn>>();
            // Keys are value tuples, so two rows match when both OWNER_ID and SKU_ID are equal;
            // the set makes each lookup constant time.
            var keys = skuRepModelList.Select(n => (n.OWNER_ID, n.SKU_ID)).ToHashSet();
            // Each condition runs its own query and the results are concatenated before filtering,
            // so a row matched by two conditions appears twice; GetReplenishmentSerachRes passes a
            // single condition.
            return sqlInvWheres.SelectMany(w => repo.SqlQuery(GetRepInvSql(reptemplateModel.REPLENISHMENT_MODE, database, 1, w), null))
                .Where(n => keys.Contains((n.OWNER_ID, n.SKU_ID))).ToList();
        }

        /// <summary>
        /// 通过lot构建Where语句
        /// </summary>
        /// <param name="lotFilters"></param>
        /// <returns></returns>
        private string GenerateReplenishmentTemplateLotFilterWhere(List<replenishment_lot_filter> lotFilters,replenishment_template reptemplateModel)
        {
            if (lotFilters == null || lotFilters.Count == 0)
            {
                return "";
            }
            var types = new List<string>() {"STD","ORDER"};
            // Only STD and ORDER templates get a lot condition. The mode is upper-cased but not
            // trimmed here, so a padded mode yields no lot condition.
            if (!types.Contains(reptemplateModel.REPLENISHMENT_MODE.ToUpper()))
            {
                return "";
            }
            // The lot filter rows pass through the framework's rule-set helpers: each rule is
            // expanded by AdjustSpecailOp, the rules become search items, and GetSqlWhere renders
            // those items as SQL text.
            var Items = ConstraintExtenstions.ToRuleSetValue(lotFilters, "REPLENISHMENT_", true, "replenishment_template")
                .SelectMany(n => n.AdjustSpecailOp()).ToList().ToSearchQuery().Items;

            if (Items == null || !Items.Any())
            {
                return "";
            }
            StringBuilder querySql = new StringBuilder();
            querySql.Append(new SearchParameters()
            {
                QueryModel = new QueryModel()
                {
                    Items = Items
                }
            }.GetSqlWhere());
            // The fragment is wrapped as " AND ... " so it can be appended after the other
            // inventory conditions.
            return " AND " + querySql.ToString() + " ";
        }

        /// <summary>
        /// 拼接补货模式Where参数
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="RepModel"></param>
        /// <returns></returns>
        private string RenRepSearchWhere<T>(replenishment_template RepModel, bool IsOrderWhere = false, bool Isnull = false, string upserchwhere = "")
        {
            // A null template or one without an id yields no condition, so every generic table
            // contributes nothing for it.
            if (RepModel == null || string.IsNullOrEmpty(RepModel.REPLENISHMENT_TEMPLATE_ID))
            {
                return "";
            }

            // Every public property of the template is a candidate condition column, except the
            // identity, control and audit columns listed in ExcludeInfo.
            var attributes = typeof(replenishment_template).GetProperties().ToList();
            var ExcludeInfo = new List<string>()
            {
                "WH_ID", "REPLENISHMENT_TEMPLATE_ID", "REPLENISHMENT_TEMPLATE_NAME", "REPLENISHMENT_MODE", "REPLENISHMENT_EXECUTE_MODE", "PRIORITY",
                "REPLENISHMENT_MAX_COUNT", "REPLENISHMENT_BY", "IS_DELETE_HISTORY_TASK", "IS_ORDER_REP_DEFAULT", "IS_ACTIVE",
                "CREATED_BY", "CREATED_DATE", "UPDATED_BY", "UPDATED_DATE"
            };
            var ExcludeOrderInfo = new List<string>()
            {
                "SHIPPING_ORDER_ID", "WAVE_ID", "ORDER_TYPE_INCLUDES", "ORDER_TYPE_EXCLUDES", "ORDER_STATUS_INCLUDES", "ORDER_STATUS_EXCLUDES",
                "CUSTOMER_INCLUDES", "CUSTOMER_EXCLUDES", "CARRIER_INCLUDES", "CARRIER_EXCLUDES"
            };

            attributes = attributes.Where(w => !ExcludeInfo.Contains(w.Name)).ToList();
            if (IsOrderWhere)
            {
                // For the order side, ExcludeOrderInfo works as an inclusion list: only these
                // order columns are kept. The stock side keeps them too, but they add a condition
                // only when T has a column whose name contains theirs.
                attributes = attributes.Where(w => ExcludeOrderInfo.Contains(w.Name)).ToList();
            }

            string whereSql = string.Empty;
            var tempAttributes = typeof(T).GetProperties().ToList();
            // The upper-cased type name becomes the table qualifier, so sku gives "SKU" and
            // inv_lot_loc_lpn_case gives "INV_LOT_LOC_LPN_CASE".
            var mainTable = typeof(T).Name.ToUpper();
            // Columns of T with these names never receive a condition, even when a template
            // property matches them.
            var ExcludeTableInfo = new List<string>() { "TRAILER_OWNER", "CUSTOMER_STATUS_SC" };
            foreach (var item in attributes)  //反射字段 获取T有的 存入条件的字段名
            {
                if (item.Name.Contains("_INCLUDES"))//包含
                {
                    object pValue = item.GetValue(RepModel, null);
                    if (pValue != null && !string.IsNullOrWhiteSpace(pValue.ToString()))
                    {
                        // The suffix is stripped and T's columns are matched by substring. If T
                        // had CUSTOMER_ID and CUSTOMER_NAME, CUSTOMER_INCLUDES would match both,
                        // and the _ID test below would pick CUSTOMER_ID.
                        var tempattribute = tempAttributes.Where(f => f.Name.Contains(item.Name.Replace("_INCLUDES", ""))).ToList();
                        var tempattribute1 = tempattribute.FirstOrDefault();
                        if (tempattribute.Count > 1)//有一个后面带_ID 有一个没带，去除没带的属性-->查询使用ID
                        {
                            tempattribute1 = tempattribute.FirstOrDefault(f => f.Name.Contains("_ID"));
                        }
                        // The skip test looks for ".COLUMN IN" anywhere in the earlier text,
                        // whatever the table, which is how one column is filtered once across the
                        // chained tables.
                        if (tempattribute1 != null && !ExcludeTableInfo.Contains(tempattribute1.Name) && !upserchwhere.Contains(string.Format(".{0} IN", tempattribute1.Name)))
                        {
                            // Values are comma separated and empty entries are dropped. "A,,B"
                            // gives IN ('A','B'), and a single value gives IN ('A').
                            var valueArray = pValue.ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray();
                            whereSql += string.Format(" AND {0}.{1} IN ('{2}')", mainTable, tempattribute1.Name, string.Join("','", valueArray.Select(EscapeRepSqlValue)));
                        }
                    }
                }
                else if (item.Name.Contains("_EXCLUDES"))//排除
                {
                    object pValue = item.GetValue(RepModel, null);
                    if (pValue != null && !string.IsNullOrWhiteSpace(pValue.ToString()))
                    {
                        var tempattribute = tempAttributes.Where(f => f.Name.Contains(item.Name.Replace("_EXCLUDES", ""))).ToList();
                        var tempattribute1 = tempattribute.FirstOrDefault();
                        if (tempattribute.Count > 1)//有一个后面带_ID 有一个没带，去除没带的属性-->查询使用ID
                        {
                            tempattribute1 = tempattribute.FirstOrDefault(f => f.Name.Contains("_ID"));
                        }
                        if (tempattribute1 != null && !ExcludeTableInfo.Contains(tempattribute1.Name) && !upserchwhere.Contains(string.Format(".{0} NOT IN", tempattribute1.Name)))
                        {
                            var valueArray = pValue.ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray();
                            // A plain NOT IN drops rows whose column is NULL, because SQL compares
                            // NULL as unknown. The IS NULL alternative keeps such inventory rows;
                            // every shown caller passes Isnull=true.
                            if (Isnull)  //库存面向有时有problem木有数据 需求只取非problem的数据,需要扩展条件
                            {
                                whereSql += string.Format(" AND ({0}.{1} IS NULL OR {2}.{3} NOT IN ('{4}'))", mainTable, tempattribute1.Name, mainTable, tempattribute1.Name, string.Join("','", valueArray.Select(EscapeRepSqlValue)));
                            }
                            else
                            {
                                whereSql += string.Format(" AND {0}.{1} NOT IN ('{2}')", mainTable, tempattribute1.Name, string.Join("','", valueArray.Select(EscapeRepSqlValue)));
                            }
                        }
                    }
                }
                else
                {
                    object pValue = item.GetValue(RepModel, null);
                    if (pValue != null && !string.IsNullOrWhiteSpace(pValue.ToString()))
                    {
                        // Plain columns also match by substring. When more than one T column
                        // matches, the second test replaces the _ID choice with an exact-name
                        // match, and with no exact match the property adds nothing.
                        var tempattribute = tempAttributes.Where(f => f.Name.Contains(item.Name)).ToList();
                        var tempattribute1 = tempattribute.FirstOrDefault();
                        if (tempattribute.Count > 1)//有一个后面带_ID 有一个没带，去除没带的属性-->查询使用ID
                        {
                            tempattribute1 = tempattribute.FirstOrDefault(f => f.Name.Contains("_ID"));
                        }
                        if (tempattribute.Count > 1)//可能存在两个表找到相同名字的字段，加强判断
                        {
                            tempattribute1 = tempattribute.FirstOrDefault(f => f.Name == item.Name);
                        }
                        // Plain columns are always rendered as IN lists, so a single-valued
                        // template column still filters by equality.
                        if (tempattribute1 != null && !ExcludeTableInfo.Contains(tempattribute1.Name))
                        {
                            var valueArray = pValue.ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray();
                            if (!upserchwhere.Contains(string.Format(".{0} IN", tempattribute1.Name)))
                            {
                                whereSql += string.Format(" AND {0}.{1} IN ('{2}')", mainTable, tempattribute1.Name, string.Join("','", valueArray.Select(EscapeRepSqlValue)));
                            }
                        }
                    }
                }
            }
            return whereSql;
        }

        /// <summary>
        /// 转义拼接到SQL字符串常量中的值
        /// </summary>
        private static string EscapeRepSqlValue(string value)
        {
            // Backslashes are doubled and single quotes are doubled, so O'B\x becomes O''B\\x
            // inside the quoted literal. Null passes through unchanged, and string.Join renders it
            // as an empty value.
            return value == null ? value : value.Replace("\\", "\\\\").Replace("'", "''");
        }

    }
}
