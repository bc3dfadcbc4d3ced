/*
 * Provides stock queries and builds the daily inventory snapshot (inventory_history) from current
 * stock. AutoExecInsetInvHis drives the snapshot. It clears the day's snapshot, then walks the
 * daily-mode owners in blocks of 1000 and pages their non-zero stock rows 20000 at a time. Each
 * page goes to ProcessInvListThread, which drops rows already billed for that day, splits the rest
 * into up to five groups and runs ProcessInvList on each group. ProcessInvList uses its own child
 * container and commit. Success and failure counts build up in the shared fields _invSucessCount,
 * _invErrorCount and _invErrorMsg, which the driver logs at the end.
 */
using Dapper;
using Newtonsoft.Json;
using Quantum.Applications.Infrastructure;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility_Tool;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage;
using SCM.RoleManage.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvService : IInvService
    {
        public List<vinventory> SearchVinventory(SearchParameters search)
        {
            // Returns one page of the inventory view, as the paging and filters in search select
            // it.
            return _repo.GetByPage<vinventory>(search).ToList();
        }
        public List<vinv_sku_loc> SearchInvSkuLoc(SearchParameters search)
        {
            return _repo.GetByPage<vinv_sku_loc>(search).ToList();
        }

        /// <summary>
        /// The locations (distinct) of the stock rows matching the filter.
        /// </summary>
        public List<string> SearchLocs(QueryModel search)
        {
            // The QueryModel filter is applied to the queryable, then only LOC is projected and
            // de-duplicated in the query.
            return _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>().Where(search).Select(n => n.LOC).Distinct().ToList();
        }

        /// <summary>
        /// The locations (distinct) of the stock rows matching the filter.
        /// </summary>
        public List<string> SearchLocs(System.Linq.Expressions.Expression<Func<inv_lot_loc_lpn_case, bool>> search)
        {
            // Same result as the QueryModel overload, but the filter is a typed expression passed
            // to the repository.
            return _repo.GetQueryableByQuery(search, true).Select(n => n.LOC).Distinct().ToList();
        }

        /// <summary>
        /// 空托盘库存: the stock of the SKU per owner, pallet and location (one row per place a
        /// pallet is in), limited to the given pallets when lpnIds is set.
        /// </summary>
        public List<SCM.WMS7.DTO.Query.EmptyInvLpnQueryDTO> SearchEmptyLpnInvs(string skuId, List<string> lpnIds = null)
        {
            // Only rows of this SKU with positive stock count; rows at zero or below never reach
            // the grouping.
            var query = _repo.GetQueryableByQuery<vinventory>(n => n.SKU_ID == skuId && n.INV_QTY > 0, true);
            // A null lpnIds means no pallet filter. An empty list matches no pallet, so the result
            // is empty.
            if (lpnIds != null)
            {
                query = query.Where(n => lpnIds.Contains(n.LPN_ID));
            }
            // Rows that share owner, pallet and location are summed. For example, two rows of 3
            // and 5 on the same pallet in the same place give INV_QTY 8.
            return query.GroupBy(n => new { n.OWNER_ID, n.LPN_ID, n.LOC })
                .Select(g => new SCM.WMS7.DTO.Query.EmptyInvLpnQueryDTO
                {
                    OWNER_ID = g.Key.OWNER_ID,
                    LPN_ID = g.Key.LPN_ID,
                    INV_QTY = g.Sum(m => m.INV_QTY),
                    AVAILABLE_QTY = g.Sum(m => m.AVAILABLE_QTY)
                }).ToList();
        }

        /// <summary>
        /// 自动执行库存快照
        /// </summary>
        /// <param name="snapshotDate">料帐日期</param>
        /// <param name="isExcuteCurrentDay">是否执行当天库存Y=执行 N=不执行</param>
        public void AutoExecInsetInvHis(DateTime snapshotDate, string isExcuteCurrentDay = "N")
        {
            CheckInvSnapshotSummaryField();
            // This yyyy-MM-dd string is the day key: it drives the delete, the billed-history
            // lookup, and the INV_DAY written on every new record.
            var nowDate = snapshotDate.ToString("yyyy-MM-dd");
            // Change detection is switched off on this instance's context and is not switched back
            // on within this method.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            LogEx.LogInfo("执行查询当天库存&组织库存数据开始");
            var conList = new List<ConditionItem>
            {
                new ConditionItem{Field="STORAGE_GEN_MODE",Method=QueryMethod.Equal,Value= StorageGenMode.DailyInv}
            };
            var ownerList = CommonMethod.FetchAllData<owner>(_unity, conList, "OWNER_ID", 1000);
            CheckHasDailyInvOwner(ownerList);
            LogEx.LogInfo("删除当天库存快照开始");
            // The billed-history lookup below runs after this delete, so it sees only the rows the
            // delete left in place.
            DelInvHis(nowDate);
            LogEx.LogInfo("删除当天库存快照结束");
            var conList1 = new List<ConditionItem>
            {
                new ConditionItem{Field="INV_DAY",Method=QueryMethod.Equal,Value= nowDate},
                new ConditionItem{Field="STORAGE_GEN_MODE",Method=QueryMethod.Equal,Value= StorageGenMode.DailyInv},
                new ConditionItem{Field="IS_BILLING",Method=QueryMethod.Equal,Value= "Y"}
            };
            // Billed daily-mode history rows for the day; stock rows matching one of them by lot,
            // location, pallet and case are skipped later.
            var historyList = CommonMethod.FetchAllData<inventory_history>(_unity, conList1, "GUID", 10000);
            // Sorted, distinct owner ids are cut into blocks of 1000. For example, 2500 owners
            // give blocks of 1000, 1000 and 500, and the fourth, empty block ends the loop.
            var ownerIdsAll = ownerList.Select(s => s.OWNER_ID).Distinct().OrderBy(p => p).ToList();
            var conListInv = new List<ConditionItem>();
            var skipCount = 0;
            while (true)
            {
                var tempOwnerIds = ownerIdsAll.Skip(skipCount * 1000).Take(1000).ToList();
                if (tempOwnerIds.Count == 0)
                    break;
                // A history row belongs to the block if either its owner or its SKU owner is in
                // the block.
                var ownerHisList = historyList.Where(p => tempOwnerIds.Contains(p.OWNER_ID) || tempOwnerIds.Contains(p.SKU_OWNER_ID)).ToList();
                // The condition list is reused, so it is cleared before each block's conditions
                // are added.
                conListInv.Clear();
                conListInv.Add(new ConditionItem { Field = "OWNER_ID", Method = QueryMethod.IN, Value = tempOwnerIds.ToArray() });
                conListInv.Add(new ConditionItem { Field = "INV_QTY", Method = QueryMethod.NotEqual, Value = 0 });
                // Stock rows created after snapshotDate, compared with its time part, are left
                // out.
                conListInv.Add(new ConditionItem { Field = "CREATED_DATE", Method = QueryMethod.LessThanOrEqual, Value = snapshotDate });
                // Page size is 20000. The fixed sort on lot, location, pallet and case keeps the
                // order the same from page to page.
                var search = CommonMethod.BuildSearchParameters(20000, conListInv.ToArray());
                search.PageInfo.SortField = "LOT,LOC,LPN_ID,CASE_ID";
                //4、库存快照前，查询每个货主下是有库存的批次、储位、箱号的数据，共计多少笔 。
                while (true)
                {
                    var invList = _repo.GetByPage<inv_lot_loc_lpn_case>(search, "", true).ToList();
                    // A short page marks the last one. When the row count is an exact multiple,
                    // such as 40000, pages 1 and 2 are full and page 3 comes back empty and ends
                    // the loop.
                    if (invList.Count < search.PageInfo.PageSize)
                    {
                        ProcessInvListThread(invList, nowDate, ownerHisList);
                        break;
                    }
                    else
                    {
                        ProcessInvListThread(invList, nowDate, ownerHisList);
                        search.PageInfo.CurrentPage++;
                    }
                }
                //查询当天库存
                if (CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10035") || isExcuteCurrentDay == "Y")
                {
                    //主要是用于处理特殊情况当批次表无数据时，组织还有库存的的处理,又因为有箱属性且箱无货主，所以通过这种处理
                    var invList = GenerateCurrentDayInv(tempOwnerIds, _unity);
                    // These extra rows go through the same billed-history filter and grouping as
                    // the paged rows.
                    ProcessInvListThread(invList.ToList(), nowDate, ownerHisList);
                }
                // Moves to the next block of 1000 owners.
                skipCount++;
            }
            // The counters are instance fields that each ProcessInvListThread call adds to.
            LogEx.LogInfo($"执行查询当天库存&组织库存数据结束，处理成功数量：{_invSucessCount}," +
                $"处理失败数量：{_invErrorCount},失败消息:{_invErrorMsg}");
        }

        /// <summary>
        /// Filters one batch of stock rows against billed history, splits it into groups, runs
        /// ProcessInvList per group through MultiTaskFactory, and adds the group results to the
        /// shared counters.
        /// </summary>
        private void ProcessInvListThread(List<inv_lot_loc_lpn_case> invList, string nowDate, List<inventory_history> hasBillingInvHistoryList)
        {
            #region 多线程
            if (hasBillingInvHistoryList.Any())
            {
                // Each key is built from the same four fields on both sides. A stock row whose key
                // equals a billed history key is dropped.
                var fields = new[] { "LOT", "LOC", "LPN_ID", "CASE_ID" };
                var hasBillInvHistoryKeys = hasBillingInvHistoryList.Select(s => CommonMethod.GenerateUniqueKey<inventory_history>(s, fields)).ToList();
                invList = invList.Where(w => !hasBillInvHistoryKeys.Contains(CommonMethod.GenerateUniqueKey<inv_lot_loc_lpn_case>(w, fields))).ToList();
            }
            // When nothing is left, the method returns before any counters change.
            if (invList == null || !invList.Any())
                return;
            var groupSize = 5;//默认分五组
            // One group per 5000 rows, at least 1 and at most 5. For example, 3000 rows give 1
            // group, 12000 give 2, and 40000 give 8, capped to 5.
            groupSize = invList.Count / 5000;//根据作业量决定组数，每组5000条
            groupSize = groupSize > 5 ? 5 : groupSize;
            groupSize = groupSize <= 0 ? 1 : groupSize;
            // In summary mode everything runs as one group, so the summarising step sees all rows
            // of this call together.
            if (InvSnapshotSummaryFields != null)
            {
                groupSize = 1;
            }
            var invNewList = new List<object>();
            var process = new BatchProcess<inv_lot_loc_lpn_case>(data: null, batchCount: invList.Count);
            process.Reset(invList);
            process.DivideEqually(groupSize);
            // Pieces are pulled from the BatchProcess until IsProcessEnd, and each piece becomes
            // one work item.
            while (!process.IsProcessEnd)
            {
                invNewList.Add(process.GetProcessData());
            }
            // The login user and session id are read here and passed in, so each worker can set
            // them on its own thread.
            var syncResults = MultiTaskFactory.GetResult(CommonMethod.ThreadExecLimit<inv_lot_loc_lpn_case>(invNewList, true, 0), (object item, int index) =>
            {
                return ProcessInvList(index, item as List<inv_lot_loc_lpn_case>, nowDate, UserContext.GetLoginUser(),
                        UserContext.GetUserSessionID(), _whModel);
            }).ToList();
            // Successful results carry the committed record count in DATA. A non-int DATA becomes
            // null and is ignored by Sum.
            var sucCount = syncResults.Where(w => w.IS_OK == "Y").Sum(s => s.DATA as int?) ?? 0;
            var errList = syncResults.Where(w => w.IS_OK == "N").ToList();
            var errCount = 0;
            string errMsg = string.Empty;
            if (errList.Any())
            {
                // A failed result carries the row count of its group, so errCount counts rows, not
                // groups.
                errCount = errList.Sum(s => s.DATA as int?) ?? 0;
                errMsg = string.Join(",", errList.Select(s => s.ERROR_MSG).ToArray());
            }
            _invSucessCount += sucCount;
            _invErrorCount += errCount;
            // Messages within one call are joined with commas, and successive calls are appended
            // with semicolons.
            _invErrorMsg = string.IsNullOrEmpty(errMsg) ? _invErrorMsg : _invErrorMsg + ";" + errMsg;
            #endregion
        }

        /// <summary>
        /// Builds and commits the history records for one group inside its own child container,
        /// unit of work and repository. It returns a single result: Y with the inserted count, or N
        /// with the group's row count and the error.
        /// </summary>
        private List<SyncResult> ProcessInvList(int idx, List<inv_lot_loc_lpn_case> invList, string nowDate,
            DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh)
        {
            var result = new List<SyncResult>();
            // Fallback value for INV_DAYS when the lot gives none or zero.
            int op = 1;//op初始为1表示照旧显示1天，0表示从未入库
            // Sets the caller's user and session for code that runs on this worker.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            if (invList.Any())
            {
                invList = invList.OrderBy(n => n.OWNER_ID).ToList();
            }
            // The child scope is disposed when the method leaves the using block, on success or
            // failure.
            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var unity = scope.WorkContext as IWmsWorkContext;
                var unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                var repo = unity.Resolve<CrudRepositoryBase>();
                try
                {
                    #region 缓存数据
                    //获取子线程 批次数据,服务数据
                    var cacheBaseData = new cacheInvBaseData(unity);
                    // Loads the lot and stock-lot data for the group's rows; the loop below looks
                    // both up by LOT.
                    cacheBaseData.SetInvBaseInfo(invList);
                    var invLotDatas = cacheBaseData.InvLotDatas;
                    var lotDatas = cacheBaseData.LotDatas;

                    var invNewList = new List<inventory_history>();
                    var dataDefaultRuleInvHisProcessor = unity.Resolve<DataDefaultRuleInventoryHistoryProcessor>();
                    var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
                    var skuPackService = unity.Resolve<ISkuPackService>();

                    #endregion

                    foreach (var item in invList)
                    {
                        var inv = new inventory_history();
                        //map赋值
                        inv = CommonMethod.MapData(item, inv);

                        // A fresh GUID in N format: 32 hex digits without hyphens.
                        inv.GUID = Guid.NewGuid().ToString("N");
                        inv.INV_DAY = nowDate;
                        #region 批次属性数据
                        var lotAtt = lotDatas.FirstOrDefault(f => f.LOT == item.LOT);
                        if (lotAtt != null)
                        {
                            inv = CommonMethod.MapData(lotAtt, inv);
                            if (lotAtt.RECEIPT_DATE.HasValue)
                            {
                                var nowdate = Convert.ToDateTime(DateTime.Now.ToShortDateString());
                                var recdate = Convert.ToDateTime(lotAtt.RECEIPT_DATE.Value.ToShortDateString());
                                // Whole days from receipt to today, plus one, based on the current
                                // clock rather than snapshotDate. Stock received today gives 1;
                                // stock received nine days ago gives 10.
                                inv.INV_DAYS = Convert.ToDecimal(nowdate.Subtract(recdate).TotalDays) + 1;
                            }
                            // Applies only when a lot attribute row exists. Without one, INV_DAYS
                            // keeps whatever the stock mapping set.
                            if (inv.INV_DAYS == null || inv.INV_DAYS == 0)
                            {
                                inv.INV_DAYS = op;
                            }

                        }
                        #endregion
                        #region 库存数据
                        var invLot = invLotDatas.FirstOrDefault(q => q.LOT == item.LOT);
                        if (invLot != null)
                        {
                            // Per-unit value times INV_QTY; for example, NET_WGT 0.5 with 40 units
                            // gives 20. A null INV_QTY gives a null total.
                            if (invLot.NET_WGT != null)
                                inv.TOTAL_NET_WEIGHT = invLot.NET_WGT * inv.INV_QTY;
                            if (invLot.GROSS_WGT != null)
                                inv.TOTAL_GROSS_WEIGHT = invLot.GROSS_WGT * inv.INV_QTY;
                            if (invLot.VOLUME != null)
                                inv.TOTAL_VOLUME = invLot.VOLUME * inv.INV_QTY;
                        }
                        #endregion
                        #region 单位信息
                        // The SKU owner falls back to the stock owner; the SKU, rule and
                        // default-rule lookups below all use it.
                        var sku_owner = string.IsNullOrEmpty(item.SKU_OWNER_ID) ? item.OWNER_ID : item.SKU_OWNER_ID;//修改货主
                        var sku = cacheOwnerInfo.GetSku(sku_owner, item.SKU_ID);
                        if (sku != null)
                        {
                            skuPackService.Init(sku.PACK_ID);
                            var packL = skuPackService.GetPackDetail("4");
                            var packQL = packL?.PACK_QTY ?? 0;
                            var packC = skuPackService.GetPackDetail("3");
                            var packQC = packC?.PACK_QTY ?? 0;
                            // A missing or zero pack quantity yields 0 rather than dividing by
                            // zero. For example, 25 units over a pack of 12 gives 2.08.
                            inv.LPN_QTY = packQL == 0 ? 0 : Decimal.Round((inv.INV_QTY ?? 0) / packQL, 2);//箱数
                            inv.CASE_QTY = packQC == 0 ? 0 : Decimal.Round((inv.INV_QTY ?? 0) / packQC, 2);//中包装
                            // A SKU name already set by the mapping wins over the cached SKU's
                            // name.
                            inv.SKU_NAME = string.IsNullOrEmpty(inv.SKU_NAME) ? sku.SKU_NAME : inv.SKU_NAME;
                        }
                        else
                        {
                            inv.LPN_QTY = 0;
                            inv.CASE_QTY = 0;
                        }
                        #endregion
                        #region 货主规则
                        var skuRule = cacheOwnerInfo.GetSkuRule(sku_owner, item.SKU_ID);
                        // Free storage days default to 0 and are replaced only by a non-null rule
                        // value.
                        inv.FREE_STORAGE_DAYS = 0;
                        if (skuRule != null)
                        {
                            if (skuRule.FREE_STORAGE_DAYS != null)
                                inv.FREE_STORAGE_DAYS = skuRule.FREE_STORAGE_DAYS;
                        }
                        #endregion
                        inv.STORAGE_GEN_MODE = StorageGenMode.DailyInv;
                        inv.AVAILABLE_QTY = CommonMethod.GetDecReduce(inv.INV_QTY, inv.ALLOCATED_QTY, inv.PICKED_QTY, inv.PUTAWAY_QTY, inv.HOLD_QTY);
                        // Available quantity is never stored below zero.
                        if (inv.AVAILABLE_QTY < 0)
                        {
                            inv.AVAILABLE_QTY = 0;
                        }
                        if (!string.IsNullOrEmpty(inv.INV_DAY))
                        {
                            // INV_DAY was set from nowDate above, so this parse normally succeeds
                            // and INV_DAY_NEW becomes that date at midnight. The CREATED_DATE
                            // fallback requires CREATED_DATE to have a value.
                            if (DateTime.TryParse(inv.INV_DAY, out var invDay))
                            {
                                inv.INV_DAY_NEW = Convert.ToDateTime(invDay.ToString("yyyy-MM-dd"));
                            }
                            else
                            {
                                inv.INV_DAY_NEW = Convert.ToDateTime(inv.CREATED_DATE.Value.ToString("yyyy-MM-dd"));
                            }
                        }

                        // Owner-specific default rules apply only when the owner has a setting.
                        // The SKU data fed to them combines the SKU, rule, UDF and alias records
                        // from the cache.
                        dataDefaultRuleInvHisProcessor.Init(inv.OWNER_ID);
                        if (dataDefaultRuleInvHisProcessor.HasSetting)
                        {
                            dataDefaultRuleInvHisProcessor.SetInventoryData(inv);
                            dataDefaultRuleInvHisProcessor.SetSkuData(MapUtil.BuilderDTO<SkuEditDTO>(cacheOwnerInfo.GetSku(sku_owner, item.SKU_ID),
                                cacheOwnerInfo.GetSkuRule(sku_owner, item.SKU_ID),
                                cacheOwnerInfo.GetSkuUdf(sku_owner, item.SKU_ID),
                                cacheOwnerInfo.GetSkuAlias(sku_owner, item.SKU_ID)));
                            dataDefaultRuleInvHisProcessor.SetDataDefault(inv);
                        }
                        CommonMethod.ConvertNULL(inv);
                        CommonMethod.AutoFillModelData(inv, _unity);
                        invNewList.Add(inv);
                    }

                    if (InvSnapshotSummaryFields != null)
                    {
                        // In summary mode the per-row records are replaced by the list
                        // SummaryInventoryHistoryList returns.
                        invNewList = SummaryInventoryHistoryList(invNewList);
                    }

                    FullInventoryHisotryUdf5(cacheOwnerInfo, skuPackService, repo, invNewList);

                    // The whole group is inserted and committed together, so any exception in the
                    // loop or the commit fails the entire group.
                    unitofWork.DataContext.inventory_history.AddRange(invNewList);
                    unitofWork.Commit(true);
                    LogEx.LogInfo($"已处理库存快照[{invNewList.Count}]");
                    result.Add(new SyncResult { IS_OK = "Y", DATA = invNewList.Count });
                }
                catch (Exception ex)
                {
                    // The full exception is serialized into the log. A failure while resetting the
                    // unit of work is only logged at debug level, so the failed result is still
                    // returned.
                    LogEx.LogInfo("自动执行库存快照异常" + JsonConvert.SerializeObject(ex));
                    try
                    {
                        unitofWork.Reset();
                    }
                    catch (Exception e) { LogEx.LogDebug(e.Message); }
                    result.Add(new SyncResult { IS_OK = "N", ERROR_MSG = $"线程:{idx}执行失败,失败信息:{ex.Message}".R(), DATA = invList.Count });
                }
                return result;
            }
        }

        /// <summary>
        /// 查询库存(批次库位托盘箱)
        /// </summary>
        public List<inv_lot_loc_lpn_case> Search(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search)
        {
            // Paged stock query using the same GetByPage overload as the snapshot paging above.
            return _repo.GetByPage<inv_lot_loc_lpn_case>(search, "", true).ToList();
        }

        /// <summary>
        /// 查询库存视图
        /// </summary>
        public List<vinventory> VSearch(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search)
        {
            // Paged query of the inventory view through the same overload.
            return _repo.GetByPage<vinventory>(search, "", true).ToList();
        }
    }
}
