/*
 * Turns a batch of inventory count details into one inventory adjustment order. It writes one
 * adjustment detail per overage line and one or more per shortage line. GenAdjByCount does the
 * main work. For each count detail it loads the matching inventory rows and orders them by the SKU
 * or owner difference rule. It then either adds the overage to one row or spreads the shortage
 * across rows until it is covered. An in-memory list of already-adjusted rows is shared across the
 * count details, so later lines see earlier changes. The header, status timeline, operation log
 * and commit come last. GetInvCountRule and FullPackInfo are helpers for lookup and copying.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Encrypt;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EnumClass;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.Http;
using Quantum.FrameWorkCore.ResultData;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Inbound.Receipt;
using SCM.WMS7.DTO.Inv;
using SCM.WMS7.DTO.MasterData.LocQty;
using SCM.WMS7.DTO.MiddleApi;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.EntityFrameworkCore;
using System.Data;
using CommonMethod = SCM.WMS7.Service.Common.CommonMethod;
using SCM.WMS7.Service.Inv;
using System.Reflection;
using SCM.WMS7.DTO.Quality;
using SCM.WMS7.Service.OperationLog;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Every detail is assumed to belong to the same count, owner and SKU owner, because the
        /// header takes these from element 0. Errors are not rethrown; each exception message comes
        /// back as a one-element list inside the result. An empty result means success.
        /// </summary>
        private List<object> GenAdjByCount(List<inv_count_detail> countDetailList, string reason = null)
        {
            // An empty input list makes countDetailList[0] throw, so the caller gets that
            // exception message instead of an adjustment.
            var result = new List<object>();
            try
            {
                var loginUserInfo = UserContext.GetLoginUser();
                // All repositories below are resolved from pubunity, and the work is saved by the
                // single unit.Commit at the end of the try block. An exception skips that commit.
                UnitOfWork<scmwmsContext> unit = pubunity.Resolve<UnitOfWork<scmwmsContext>>();
                var adjQuery = pubunity.Resolve<CrudRepository<inv_adj>>();
                var adjDetailQuery = pubunity.Resolve<CrudRepository<inv_adj_detail>>();
                var adjStatusQuery = pubunity.Resolve<CrudRepository<inv_adj_status>>();
                var codeDetailQuery = pubunity.Resolve<CrudRepository<sys_code_detail>>();
                var inventoryQuery = pubunity.Resolve<CrudRepository<vinventory_std>>();
                var invCommonMethod = pubunity.Resolve<InvCommonMethod>();
                var ownerRepo= pubunity.Resolve<CrudRepository<owner>>();
                var skuRuleRepo= pubunity.Resolve<CrudRepository<sku_rule>>();
                var invCountDiffentRuleRepo= pubunity.Resolve<CrudRepository<inv_count_difference_rule>>();

                //主单
                inv_adj adj = new inv_adj();
                // The adjustment number is generated first because every detail and status row
                // below uses it as its foreign key.
                adj.ADJ_ID = _nextNumberGenService.GenNextNumStr("INV_ADJ", null);
                adj.OWNER_ID = countDetailList[0].OWNER_ID;
                adj.SKU_OWNER_ID =  countDetailList[0].SKU_OWNER_ID;
                adj.ADJ_STATUS_SC = CommonStatus.New;
                adj.ADJ_REASON_SC = "Count";
                adj.DIFF_REASON = reason;
                adj.IS_EDI_SYNC_FLG = "N";
                adj.EXTERNAL_MOVE_ID = countDetailList[0].INVCOUNT_ID;
                adj.INV_COUNT_ID = countDetailList[0].INVCOUNT_ID;
                // ADJ_TYPE is set only when invAdjOptions exists and holds a non-empty AdjType;
                // otherwise it keeps whatever AutoFillModelData or the model default gives it.
                if (!string.IsNullOrEmpty(invAdjOptions?.AdjType))
                {
                    adj.ADJ_TYPE = invAdjOptions!.AdjType;
                }
                AutoFillModelData(adj, true);

                // Set once any detail is inserted; it decides whether the header and status rows
                // get written.
                var flag2 = false;
                // Running copy of inventory rows changed by earlier count details, matched by LOT,
                // LOC, LPN_ID and CASE_ID. Queries use AsNoTracking and never see uncommitted
                // changes, so this list lets a second detail on the same stock start from the
                // adjusted quantities.
                List<vinventory_std> invDynMemory = new List<vinventory_std>();
                var invCountRule = GetInvCountRule(countDetailList.FirstOrDefault()?.INVCOUNT_ID);
                List<inv_hold> invHoldList = new List<inv_hold>();
                // Holds are loaded only when the count rule says to unhold on transfer confirm;
                // otherwise the empty list leaves the shortage branch's hold step with nothing to
                // apply.
                if (IsUnHoldWhenTransferConfirm(invCountRule))
                {
                    invHoldList = GetInvHoldList(countDetailList.First()?.INVCOUNT_ID,
                        countDetailList.Select(p => p.SKU_ID).Distinct().ToList());
                }

                // Adjustment line number, increased once per inserted detail across all count
                // details.
                var line = 1;
                foreach (var countDetail in countDetailList)
                {
                    SearchParameters sp = new SearchParameters();
                    // Builds the inventory filter from the count detail's values. Name, pack and
                    // vendor fields are then removed so descriptive text does not narrow the
                    // match.
                    CommonMethod.GetSqlWhereByModel<inv_count_detail, vinventory_std>(sp, countDetail);
                    sp.QueryModel.Items.RemoveAll(r => new List<string> { "SKU_NAME", "SKU_NAME2","PACK_ID","VENDOR_NAME" }.Contains(r.Field));
                    //参考割库，根据站点+sku获取所有库存（按批次顺序，LOT小】
                    var invList = inventoryQuery.GetQueryableByQuery(q => true, false).Where(sp.QueryModel).AsNoTracking().OrderBy(o => o.LOT).ToList();
                    // Overwrites the freshly queried quantities with the cached ones for rows
                    // already adjusted earlier in this batch.
                    if (invDynMemory.Any())
                    {
                        foreach (var tempitem in invList)
                        {
                            var tempdyninv = invDynMemory.FirstOrDefault(f =>
                                f.LOT == tempitem.LOT && f.LOC == tempitem.LOC && f.LPN_ID == tempitem.LPN_ID &&
                                f.CASE_ID == tempitem.CASE_ID);
                            if (tempdyninv != null)
                            {
                                tempitem.AVAILABLE_QTY = tempdyninv.AVAILABLE_QTY;
                                tempitem.INV_QTY = tempdyninv.INV_QTY;
                            }
                        }
                    }

                    #region Sku/Owner对应的差异处理规则

                    // Rule lookup order: the SKU rule for this SKU owner and SKU first, then the
                    // owner's rule if the SKU has none.
                    var invCountDifferRuleKey = string.Empty;
                    var skuRule = skuRuleRepo.GetByID(countDetail.SKU_OWNER_ID, countDetail.SKU_ID);
                    if (skuRule != null && !string.IsNullOrEmpty(skuRule.INVCOUNT_DIFFER_RULE_ID))
                        invCountDifferRuleKey = skuRule.INVCOUNT_DIFFER_RULE_ID;

                    if (string.IsNullOrEmpty(invCountDifferRuleKey))
                    {
                        var owner = ownerRepo.GetByID(countDetail.OWNER_ID);
                        if (owner != null && !string.IsNullOrEmpty(owner.INVCOUNT_DIFFER_RULE_ID))
                            invCountDifferRuleKey = owner.INVCOUNT_DIFFER_RULE_ID;
                    }

                    if (!string.IsNullOrEmpty(invCountDifferRuleKey))
                    {
                        var invCountDifferentRule = invCountDiffentRuleRepo.GetByID(invCountDifferRuleKey);
                        // Without a rule, or with no inventory rows, the rows stay in LOT order.
                        if (invCountDifferentRule != null && invList != null && invList.Any())
                        {
                            //盘盈处理方式
                            if (countDetail.DIFF_QTY > 0)
                            {
                                // If both LATELY and EARLIEST are "Y", the later OrderBy wins, so
                                // the earliest receipt date comes first. OrderBy is stable, so
                                // equal dates keep their LOT order.
                                if (invCountDifferentRule.IS_OVERAGE_LATELY == "Y")
                                    invList = invList.OrderByDescending(q => q.RECEIPT_DATE).ToList();

                                if (invCountDifferentRule.IS_OVERAGE_EARLIEST == "Y")
                                    invList = invList.OrderBy(q => q.RECEIPT_DATE).ToList();
                            }
                            else
                            {
                                //盘亏处理方式
                                if (invCountDifferentRule.IS_SHORTAGE_LATELY == "Y")
                                    invList = invList.OrderByDescending(q => q.RECEIPT_DATE).ToList();

                                // A null DIFF_QTY is not > 0, so it lands here and uses the
                                // shortage ordering, even though the overage branch below handles
                                // it.
                                if (invCountDifferentRule.IS_SHORTAGE_EARLIEST == "Y")
                                    invList = invList.OrderBy(q => q.RECEIPT_DATE).ToList();
                            }
                        }
                    }

                    #endregion

                    // Zero and null DIFF_QTY count as overage. For zero, one detail is still
                    // written with ADJ_QTY equal to the current INV_QTY.
                    bool checkAllZeroFlag = true;
                    decimal diffQtyAbs = 0;
                    if (countDetail.DIFF_QTY < 0)
                        checkAllZeroFlag = false;
                    // The shortage branch takes quantity from this absolute value until it reaches
                    // zero.
                    diffQtyAbs = Math.Abs(countDetail.DIFF_QTY ?? 0);

                    //盘盈时的处理
                    if (checkAllZeroFlag)
                    {
                        //盘盈的到库存或者详细中取一条数据，写回adj detail
                        inv_adj_detail adjD;
                        // Overage goes to a single row: the first with positive INV_QTY in the
                        // ordering above, else the first row of any quantity.
                        var inventory = invList.FirstOrDefault(f => f.INV_QTY > 0);
                        if (inventory == null)
                            inventory = invList.FirstOrDefault();
                        adjD = new inv_adj_detail();
                        // With no matching inventory, the detail is built from the count detail
                        // itself. An empty RECEIPT_ID falls back to the adjustment number, and a
                        // missing or non-positive RECEIPT_LINE_ID falls back to the current line.
                        if (inventory == null)
                        {
                            WmsAutoMapper.Mapper.Map(countDetail, adjD);
                            if (string.IsNullOrEmpty(countDetail.RECEIPT_ID))
                                adjD.RECEIPT_ID = adj.ADJ_ID;
                            if (!countDetail.RECEIPT_LINE_ID.HasValue || countDetail.RECEIPT_LINE_ID <= 0)
                                adjD.RECEIPT_LINE_ID = line;
                            //处理Detail明细的批次
                            lot_attribute lotAttr = new lot_attribute();
                            // A lot is generated only when the count detail has none. The receipt
                            // date defaults to today, and the AJ transaction type is passed to the
                            // lot helper.
                            if (string.IsNullOrEmpty(adjD.LOT))
                            {
                                WmsAutoMapper.Mapper.Map(adjD, lotAttr);
                                if (!lotAttr.RECEIPT_DATE.HasValue)
                                    lotAttr.RECEIPT_DATE = System.DateTime.Now.Date;
                                var getLot = CommonMethod.GetCheckLotAndKeyLot(lotAttr, TransType.AJ, "", null, null, true,
                                    false, true);
                                adjD.LOT = getLot.LOT;
                                adjD.KEY_LOT = getLot.KEY_LOT;
                            }
                        }
                        else
                            WmsAutoMapper.Mapper.Map(inventory, adjD);
                        adjD.ADJ_ID = adj.ADJ_ID;
                        adjD.LINE_ID = line;
                        adjD.ADJ_STATUS_SC = CommonStatus.New;
                        // With no inventory row, the adjustment starts from zero. For example,
                        // DIFF_QTY 4 gives INV_QTY 0 and ADJ_QTY 4.
                        if (inventory == null)
                        {
                            adjD.AVAELABEL_QTY = 0;
                            adjD.INV_QTY = 0;
                            adjD.ADJ_QTY = countDetail.DIFF_QTY.GetValueOrDefault();
                        }
                        else
                        {
                            adjD.AVAELABEL_QTY = inventory.AVAILABLE_QTY;
                            adjD.INV_QTY = inventory.INV_QTY;
                            // ADJ_QTY is the target quantity after adjustment. For example,
                            // INV_QTY 10 with DIFF_QTY 3 gives ADJ_QTY 13.
                            adjD.ADJ_QTY = inventory.INV_QTY + countDetail.DIFF_QTY.GetValueOrDefault();
                        }

                        adjD.DIFF_QTY = countDetail.DIFF_QTY.GetValueOrDefault();
                        adjD.ADJ_DETAIL_UDF1 = countDetail.IC_DUDF1;
                        adjD.ADJ_DETAIL_UDF2 = countDetail.IC_DUDF2;
                        adjD.ADJ_DETAIL_UDF3 = countDetail.IC_DUDF3;
                        adjD.ADJ_DETAIL_UDF4 = countDetail.IC_DUDF4;
                        adjD.ADJ_DETAIL_UDF5 = countDetail.IC_DUDF5;
                        adjD.ADJ_DETAIL_UDF6 = countDetail.IC_DUDF6;
                        adjD.ADJ_DETAIL_UDF7 = countDetail.IC_DUDF7;
                        adjD.ADJ_DETAIL_UDF8 = countDetail.IC_DUDF8;
                        adjD.ADJ_DETAIL_UDF9 = countDetail.IC_DUDF9;
                        adjD.ADJ_DETAIL_UDF10 = countDetail.IC_DUDF10;
                        adjD.ADJ_DETAIL_REMARK = countDetail.IC_REMARK;
                        adjD.DIFF_REASON = countDetail.INV_COUNT_DIFF_REASON;

                        //包装单位数量
                        FullPackInfo(adjD, countDetail);
                        // Pack quantity and units come from the count detail, not the inventory
                        // row. FullPackInfo runs before AutoFillModelData and Insert so these
                        // values are saved.
                        AutoFillModelData(adjD, true);
                        adjDetailQuery.Insert(adjD);
                        
                        flag2 = true;
                        line++;

                        //计算动态库存并缓存
                        if (inventory != null)
                        {
                            // Adds the overage to the row in memory and records it in the cache,
                            // so a later count detail on the same LOT/LOC/LPN/CASE starts from the
                            // new quantity.
                            inventory.AVAILABLE_QTY = CommonMethod.GetDecPlus(inventory.AVAILABLE_QTY, countDetail.DIFF_QTY);
                            inventory.INV_QTY =
                                CommonMethod.GetDecPlus(inventory.INV_QTY, countDetail.DIFF_QTY);
                            var tempdyninv = invDynMemory.FirstOrDefault(f => f.LOT == inventory.LOT && f.LOC == inventory.LOC &&
                                                                              f.LPN_ID == inventory.LPN_ID &&
                                                                              f.CASE_ID == inventory.CASE_ID);
                            if (tempdyninv != null)
                            {
                                tempdyninv.AVAILABLE_QTY = inventory.AVAILABLE_QTY;
                                tempdyninv.INV_QTY = inventory.INV_QTY;
                            }
                            else
                            {
                                //新增库存
                                invDynMemory.Add(inventory);
                            }
                        }
                    }
                    else
                    {
                        // Shortage can only come from rows that still hold stock after the cache
                        // overlay.
                        invList = invList.Where(p => p.INV_QTY > 0).ToList();
                        if (invList != null && invList.Count > 0)
                        {
                            // Holds are narrowed to this detail's SKU and LOC before being applied
                            // to the candidate rows. This happens before the loop so the
                            // AVAILABLE_QTY checks below see the result.
                            CalcAvailableQtyByInvHold(invHoldList.Where(p => p.SKU_ID == countDetail.SKU_ID && p.LOC == countDetail.LOC).ToList(), invList);
                            foreach (var inventory in invList)
                            {
                                // Rows with no stock or no available quantity are skipped. Once
                                // the shortage is fully covered, the remaining rows are skipped
                                // too. Any shortage left after the last row produces no line.
                                if (inventory.INV_QTY <= 0)
                                    continue;

                                if (inventory.AVAILABLE_QTY <= 0)
                                    continue;

                                if (diffQtyAbs <= 0)
                                    continue;

                                //库存中取数
                                inv_adj_detail adjD;
                                adjD = new inv_adj_detail();
                                WmsAutoMapper.Mapper.Map(inventory, adjD);
                                adjD.ADJ_ID = adj.ADJ_ID;
                                adjD.LINE_ID = line;
                                adjD.ADJ_STATUS_SC = CommonStatus.New;

                                // Each row gives at most its available quantity. For example, a
                                // shortage of 7 over rows with 5 and 4 available gives lines of -5
                                // and -2.
                                var tempQty =
                                    diffQtyAbs >= inventory.AVAILABLE_QTY
                                        ? inventory.AVAILABLE_QTY
                                        : diffQtyAbs;
                                adjD.AVAELABEL_QTY = inventory.AVAILABLE_QTY;
                                adjD.INV_QTY = inventory.INV_QTY;
                                // ADJ_QTY is the row's INV_QTY minus the quantity taken, via
                                // GetDecReduce. DIFF_QTY stores the taken quantity as a negative
                                // number.
                                adjD.ADJ_QTY =
                                    CommonMethod.GetDecReduce(inventory.INV_QTY, tempQty);
                                adjD.DIFF_QTY = -tempQty.GetValueOrDefault();
                                // Reduces the remaining shortage so the next row covers only what
                                // is left.
                                diffQtyAbs = diffQtyAbs - tempQty ?? 0;

                                adjD.ADJ_DETAIL_UDF1 = countDetail.IC_DUDF1;
                                adjD.ADJ_DETAIL_UDF2 = countDetail.IC_DUDF2;
                                adjD.ADJ_DETAIL_UDF3 = countDetail.IC_DUDF3;
                                adjD.ADJ_DETAIL_UDF4 = countDetail.IC_DUDF4;
                                adjD.ADJ_DETAIL_UDF5 = countDetail.IC_DUDF5;
                                adjD.ADJ_DETAIL_UDF6 = countDetail.IC_DUDF6;
                                adjD.ADJ_DETAIL_UDF7 = countDetail.IC_DUDF7;
                                adjD.ADJ_DETAIL_UDF8 = countDetail.IC_DUDF8;
                                adjD.ADJ_DETAIL_UDF9 = countDetail.IC_DUDF9;
                                adjD.ADJ_DETAIL_UDF10 = countDetail.IC_DUDF10;
                                adjD.ADJ_DETAIL_REMARK = countDetail.IC_REMARK;
                                adjD.DIFF_REASON = countDetail.INV_COUNT_DIFF_REASON;

                                //FullPackInfo
                                FullPackInfo(adjD, countDetail);
                                AutoFillModelData(adjD, true);
                                adjDetailQuery.Insert(adjD);

                                flag2 = true;
                                line++;

                                //计算动态库存并缓存
                                inventory.AVAILABLE_QTY = CommonMethod.GetDecReduce(inventory.AVAILABLE_QTY, tempQty);
                                inventory.INV_QTY =
                                    CommonMethod.GetDecReduce(inventory.INV_QTY, tempQty);
                                var tempdyninv = invDynMemory.FirstOrDefault(f => f.LOT == inventory.LOT && f.LOC == inventory.LOC &&
                                                                                  f.LPN_ID == inventory.LPN_ID &&
                                                                                  f.CASE_ID == inventory.CASE_ID);
                                if (tempdyninv != null)
                                {
                                    tempdyninv.AVAILABLE_QTY = inventory.AVAILABLE_QTY;
                                    tempdyninv.INV_QTY = inventory.INV_QTY;
                                }
                                else
                                {
                                    //新增库存
                                    invDynMemory.Add(inventory);
                                }
                            }
                        }
                    }
                }

                // The header and status rows are inserted only if at least one detail was written.
                // The log entry and commit below run either way.
                if (flag2)
                {
                    adjQuery.Insert(adj);
                    // One status row is inserted for each public field of InvAdjStatus whose name
                    // lacks "Part". Each field's value is the code key in the "AdjStatus" code
                    // table.
                    foreach (FieldInfo p in typeof(InvAdjStatus).GetFields())
                    {
                        if (p.Name.Contains("Part"))
                            continue;

                        sys_code_detail code = new sys_code_detail();
                        // The code row supplies the numeric status, Chinese description and
                        // sequence. A missing code makes the property reads below throw, which
                        // ends up in the caught result.
                        code = codeDetailQuery.GetByID("AdjStatus", p.GetValue(p).ToString());
                        inv_adj_status status = new inv_adj_status()
                        {
                            GUID = Guid.NewGuid().ToString("N"),
                            WH_ID = adj.WH_ID,
                            ORDER_ID = adj.ADJ_ID,
                            STATUS = int.Parse(code.SYS_CODE),
                            STATUS_NAME = code.SYS_CODE_DESCR_CH,
                            SEQ_NO = code.SEQ_NO,
                        };
                        // Status code "10" gets start and end times of now, marking that step as
                        // done when the order is created.
                        if (code.SYS_CODE == "10")
                        {
                            status.EXECUTE_B_DATE = DateTime.Now;
                            status.EXECUTE_E_DATE = DateTime.Now;
                        }

                        AutoFillModelData(status, true);
                        adjStatusQuery.Insert(status);
                    }
                }

                // Logs against the count number with the generated adjustment number, so the
                // adjustment can be traced from the count's history.
                _operationLogProcessor.UdfLog(new UdfOperationInfo()
                {
                    BussnessId = countDetailList[0].INVCOUNT_ID,
                    OperationModule = OperationModule.COUNT,
                    OperationLog = "#生成##调整单##单号#:" + adj.ADJ_ID
                });

                // Saves all inserts above in one commit; nothing from this method is saved before
                // this point.
                unit.Commit();
            }
            catch (Exception e)
            {
                // The message is wrapped in its own list, so each result element is a list holding
                // one string.
                result.Add(new List<object>() { e.Message });
            }

            return result;
        }
        
        /// <summary>
        /// Copies pack quantity and units from the count detail, overriding whatever the earlier
        /// mapping from inventory or the count detail put there.
        /// </summary>
        private void FullPackInfo(inv_adj_detail adjDetail, inv_count_detail countDetail)
        {
            adjDetail.PACK_QTY = countDetail.PACK_QTY;
            adjDetail.UOM_ID = countDetail.UOM_ID;
            adjDetail.EA_UOM_ID = countDetail.EA_UOM_ID;
        }
        
        /// <summary>
        /// Resolves the rule in two steps, from count number to count header to its rule ID. It
        /// returns null for an empty ID, a missing count or a missing rule.
        /// </summary>
        private inv_count_rule GetInvCountRule(string invCountId)
        {
            if (string.IsNullOrEmpty(invCountId))
                return null;

            // The second argument false is passed to both lookups, as in other repository reads in
            // this class.
            var invCount = _repo.Get<inv_count>(p => p.INVCOUNT_ID == invCountId,false);
            if (invCount == null)
                return null;

            return _repo.Get<inv_count_rule>(p => p.INVCOUNT_RULE_ID == invCount.INVCOUNT_RULE_ID, false);
        }
    }
}
