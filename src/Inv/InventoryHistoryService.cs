/*
 * Rebuilds the daily inventory snapshot (inventory_history rows in daily mode) for a date range.
 * Each day's snapshot is made by rolling the previous day's snapshot forward and applying that
 * previous day's inv_trans movements. RegenerateInventoryHistory first refuses the whole range if
 * any billed storage payable or receivable of those days has a status other than 10. It then walks
 * the days in order, and each day reads the snapshot stored for the day before it, so every day
 * depends on the rows the previous pass inserted. Deleting the day's old snapshot and inserting
 * the new rows run in chunks split over parallel tasks, each committing through its own child
 * container, while the day's billing deletions are committed on the shared wrapper at the end of
 * that day.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Service.Tools;
using System.Linq;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework;
using SCM.WMS7.DTO.Query;
using System.Diagnostics;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.Inv
{
    public partial class InventoryHistoryService : Quantum.FrameWorkCore.BaseClass.Service.BaseService
    {
        #region 属性
        /// <summary>
        /// Context that every dependency is resolved from; it is also handed to the CommonMethod
        /// fetch helpers.
        /// </summary>
        protected IWmsWorkContext unity;
        /// <summary>
        /// Repository used for reads in this service's own scope; insert and delete tasks resolve
        /// their own repository instead.
        /// </summary>
        protected CrudRepositoryBase repo;
        protected UnitOfWork<scmwmsContext> unitofWork;
        /// <summary>
        /// Shared unit of work for the day being rebuilt: billing deletions are queued on it, then
        /// committed once at the end of the day or reset when the day fails.
        /// </summary>
        protected UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;
        /// <summary>
        /// SKU cache keyed by owner. New snapshot rows take their SKU_NAME from it only after their
        /// SKUs have been added.
        /// </summary>
        protected CacheOwnerInfo ownerInfo;
        /// <summary>
        /// Login user captured once at construction; LoginUser stamps the new rows built in
        /// CalcInventoryHistory.
        /// </summary>
        private DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// Warehouse configuration, passed by ref to the child container of each worker task.
        /// </summary>
        private WHConfigQueryDTO _whModel;

        public DTO_LOGIN_USER_INFO LoginUser { get { return _user; } }

        /// <summary>
        /// Resolves all dependencies from the context and captures the login user and warehouse as
        /// they are at construction time.
        /// </summary>
        public InventoryHistoryService(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            ownerInfo = unity.Resolve<CacheOwnerInfo>();
            _user = UserContext.GetLoginUser();
            _whModel = CommonMethod.GetWh(unity);
        }
        #endregion

        /// <summary>
        /// Returns every matching row in one list rather than a single page. Only the condition
        /// items of search reach FetchAllData, which orders by GUID.
        /// </summary>
        public List<inventory_history> GetInventoryHistoryNoPage(SearchParameters search)
        {
            return CommonMethod.FetchAllData<inventory_history>(unity, search.QueryModel.Items, "GUID", 10000, true, "");
        }

        #region 重新生成库存快照
        /// <summary>
        /// Loads the stored daily-mode snapshot of one day, given as a yyyy-MM-dd string; the
        /// rebuild uses it as the starting stock of the following day.
        /// </summary>
        private List<inventory_history> GetYesterdayInventoryHistory(string day)
        {
            var s = new SearchParameters();
            s.PageInfo.PageSize = 9999;
            s.PageInfo.SortField = "GUID";
            s.QueryModel.Items.Add(new ConditionItem("INV_DAY", QueryMethod.EqualTo, day));
            s.QueryModel.Items.Add(new ConditionItem("STORAGE_GEN_MODE", QueryMethod.EqualTo, StorageGenMode.DailyInv));
            return CommonMethod.FetchAllData<inventory_history>(unity, s.QueryModel.Items, "GUID", 10000, true, "");
        }

        /// <summary>
        /// Rolls a previous-day row forward in place. It gets the new day, a fresh GUID so it is
        /// inserted as a new row, an unbilled flag, and one more stored day, so INV_DAYS 7 becomes
        /// 8.
        /// </summary>
        private void ChangeInventoryHistoryData(inventory_history history, DateTime date)
        {
            var op = 1;//_opDay作废
            history.INV_DAY = date.ToString("yyyy-MM-dd");
            history.GUID = Guid.NewGuid().ToString("N");
            history.IS_BILLING = ConstCode.YN_N;
            history.INV_DAYS = history.INV_DAYS + op;
        }

        /// <summary>
        /// Returns one SyncResult for the whole range. ERROR_MSG holds a "[day]message;" entry for
        /// every processed day, whether it succeeded or failed, and IS_OK is N if any day failed. A
        /// failed open-bill check throws out of the method instead.
        /// </summary>
        public SyncResult RegenerateInventoryHistory(InventoryHistoryBeginEndCondition condition)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            var syncResult = new SyncResult();
            var beginDate = condition.BEGIN_INV_DAY;
            var endDate = condition.END_INV_DAY;
            var queryDate = condition.BEGIN_INV_DAY;
            // Only the begin date is checked; when it is unset, a failed result is returned before
            // any data is read.
            if (queryDate == DateTime.MinValue)
            {
                return new SyncResult { DATA_ID = queryDate.ToString("yyyy-MM-dd"), IS_OK = ConstCode.YN_N, ERROR_MSG = string.Format("[{0}]{1}", queryDate, R("Inv_000207")) };
            }
            var dateList = GetBetweenDays(beginDate, endDate);
            // Already-billed snapshot rows of the range. Their INV_DAY strings double as the
            // BILLING_ORDER_ID of storage bills, which is how the bill queries below link a bill
            // to a day.
            var billHistoryList = repo.GetByQuery<inventory_history>(q => dateList.Contains(q.INV_DAY) && q.STORAGE_GEN_MODE == StorageGenMode.DailyInv && q.IS_BILLING == ConstCode.YN_Y, enableNoLock: true);

            // Each step logs its elapsed milliseconds and then restarts the stopwatch, so every
            // log line times that step alone.
            stopwatch.Stop();
            LogEx.LogInfo(R(string.Format("RegenerateInventoryHistory:billHistoryList:耗时:{0}", stopwatch.ElapsedMilliseconds)));
            stopwatch.Restart();

            List<billing_payable> billingPayables = null;
            List<billing_receivable> billingReceivables = null;
            // With no billed rows both bill lists stay null; the per-day deletions below cope with
            // that through ?. and a null check.
            if (billHistoryList != null && billHistoryList.Any())
            {
                var billingIds = billHistoryList.Select(p => p.INV_DAY).Distinct().ToList();
                billingPayables = repo.GetByQuery<billing_payable>(p => p.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Storage && billingIds.Contains(p.BILLING_ORDER_ID), enableNoLock: true).ToList();
                billingReceivables = repo.GetByQuery<billing_receivable>(p => p.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Storage && billingIds.Contains(p.BILLING_ORDER_ID), enableNoLock: true).ToList();
                //检查状态为开放转态以外的账单，有非开放状态的需要检测，否则会形成多个非开放凭证
                CheckHasGenerateBill(billingPayables.Where(p => p.STATUS != 10).ToList(), billingReceivables.Where(p => p.STATUS != 10).ToList());
            }

            stopwatch.Stop();
            LogEx.LogInfo(R(string.Format("RegenerateInventoryHistory:CheckHasGenerateBill:耗时:{0}", stopwatch.ElapsedMilliseconds)));
            stopwatch.Restart();
            var resMsg = string.Empty;
            // Visits each calendar day from the begin date through the end date's day inclusive,
            // so a range of day 1 to day 3 runs three passes. The order matters because each pass
            // reads the snapshot the previous pass inserted.
            while (queryDate < endDate.Date.AddDays(1))
            {
                var nowDateStr = queryDate.ToString("yyyy-MM-dd");
                try
                {
                    // ProhibitCommit is paired with ResetCommit just before the day's single
                    // Commit on the wrapper.
                    unitofWorkWrap.ProhibitCommit();
                    var yesterDay = queryDate.AddDays(-1);
                    var yesterStr = yesterDay.ToString("yyyy-MM-dd");
                    // The previous day's stored snapshot; the check below fails this day when it
                    // is empty.
                    var yesterDayList = GetYesterdayInventoryHistory(yesterStr);

                    stopwatch.Stop();
                    LogEx.LogInfo(R(string.Format("RegenerateInventoryHistory:GetYesterdayInventoryHistory:耗时:{0}", stopwatch.ElapsedMilliseconds)));
                    stopwatch.Restart();

                    //检查昨日的记录是否存在
                    CheckInventoryHistoryExists(yesterDayList);

                    // When IS_DELEATE is Y, the day's existing snapshot rows are deleted before
                    // the new ones are inserted. Those deletions are committed by worker tasks,
                    // not by the wrapper commit at the end of the day.
                    if (condition.IS_DELEATE == ConstCode.YN_Y)
                    {
                        DelInvHisAsync(queryDate.ToString("yyyy-MM-dd"));
                    }

                    stopwatch.Stop();
                    LogEx.LogInfo(R(string.Format("RegenerateInventoryHistory:DelInvHis:耗时:{0}", stopwatch.ElapsedMilliseconds)));
                    stopwatch.Restart();

                    // Rows are changed in place and keep their previous INV_QTY until the
                    // movements are applied.
                    foreach (var o in yesterDayList)
                    {
                        ChangeInventoryHistoryData(o, queryDate);
                    }
                    // The result replaces yesterDayList. When the previous day had movements, rows
                    // are also merged per location key and trimmed to positive quantities.
                    yesterDayList = CalcInventoryHistory(queryDate, billHistoryList, yesterDay, yesterDayList, beginDate);

                    stopwatch.Stop();
                    LogEx.LogInfo(R(string.Format("RegenerateInventoryHistory:CalcInventoryHistory:耗时:{0}", stopwatch.ElapsedMilliseconds)));
                    stopwatch.Restart();

                    // Inserted by worker tasks that commit on their own, before the wrapper commit
                    // below.
                    ExecInventoryHistory(yesterDayList);

                    stopwatch.Stop();
                    LogEx.LogInfo(R(string.Format("RegenerateInventoryHistory:ExecInventoryHistory:耗时:{0}", stopwatch.ElapsedMilliseconds)));
                    stopwatch.Restart();

                    // Only bills whose BILLING_ORDER_ID equals this day are removed in this pass;
                    // bills of other days wait for their own pass.
                    DeleteBillingPayables(billingPayables?.Where(p => p.BILLING_ORDER_ID == nowDateStr).ToList());
                    DeleteBillingReceivables(billingReceivables?.Where(p => p.BILLING_ORDER_ID == nowDateStr).ToList());

                    stopwatch.Stop();
                    LogEx.LogInfo(R(string.Format("RegenerateInventoryHistory:DeleteBillingReceivables:耗时:{0}", stopwatch.ElapsedMilliseconds)));
                    stopwatch.Restart();

                    // Lifts the block set at the start of the day, then commits the queued billing
                    // deletions.
                    unitofWorkWrap.ResetCommit();
                    unitofWorkWrap.Commit();

                    stopwatch.Stop();
                    LogEx.LogInfo(R(string.Format("RegenerateInventoryHistory:Commit:耗时:{0}", stopwatch.ElapsedMilliseconds)));
                    stopwatch.Restart();

                    resMsg += $"[{nowDateStr}]{R("重新生成库存快照成功")};";
                    // Once any day has failed, IS_OK stays N even if later days succeed.
                    if (syncResult.IS_OK != ConstCode.YN_N)
                        syncResult.IS_OK = ConstCode.YN_Y;
                }
                catch (Exception e)
                {
                    // The wrapper is reset so that queued deletions of the failed day are not
                    // carried into the next day. A failure of the reset itself is only logged at
                    // debug level, so the original error still reaches the result.
                    try
                    {
                        LogEx.LogError("RegenerateInventoryHistory", e);
                        unitofWorkWrap.Reset();
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogDebug(ex.Message);
                    }

                    syncResult.IS_OK = ConstCode.YN_N;
                    resMsg += $"[{nowDateStr}]{e.Message};";
                }
                // Moves to the next day whether this one succeeded or failed.
                queryDate = queryDate.AddDays(1);
            }
            syncResult.ERROR_MSG = resMsg;
            return syncResult;
        }

        /// <summary>
        /// Applies the movements dated on the previous day, from yesterDay inclusive up to date
        /// exclusive, to the rolled-forward rows, keyed by lot, location, LPN and case. With no
        /// movements the list comes back unchanged. Otherwise keys without a row gain new rows,
        /// keys with a row get their net quantity added, and all rows are then merged per key and
        /// kept only when the total is above zero.
        /// </summary>
        private List<inventory_history> CalcInventoryHistory(DateTime date, List<inventory_history> billHistoryList, DateTime yesterDay, List<inventory_history> historyList, DateTime beginDate)
        {
            var op = 1;//_opDay作废
            var nowDateStr = date.ToString("yyyy-MM-dd");
            //当天需要计算的交易记录
            var query = repo.GetByQuery<inv_trans>(q => q.TRANS_DATE >= yesterDay && q.TRANS_DATE < date, enableNoLock: true);
            // Movements are ordered by creation time, so rows mapped from them below keep that
            // order.
            var transactionList = query.OrderBy(o => o.CREATED_DATE).ToList();

            if (transactionList != null && transactionList.Any())
            {
                //交易记录，获取所有物权方
                var invTransGrpDatas = transactionList.GroupBy(g => CommonMethod.GenerateUniqueKey(g.TO_LOT, g.TO_LOC, g.TO_LPN_ID, g.TO_CASE_ID)).ToDictionary(k => k.Key, v => v.ToList());

                //历史库存
                var invHistoryGrpDatas = historyList.GroupBy(g => CommonMethod.GenerateUniqueKey(g.LOT, g.LOC, g.LPN_ID, g.CASE_ID)).ToDictionary(k => k.Key, v => v.ToList());

                #region 新增的库存记录
                //新增记录(即交易记录中，没有对应的那条历史库存记录)
                var newHistorys = new List<inventory_history>();
                // For a key with no existing row, movements that net to zero, such as +4 then -4,
                // produce no row. Otherwise each of the key's movements is mapped to a row of its
                // own, and these rows are merged by key further down.
                foreach (var item in invTransGrpDatas.Where(w => !invHistoryGrpDatas.Keys.Contains(w.Key)))
                {
                    if (item.Value.Sum(s => s.TRANS_QTY) != 0)
                        newHistorys.AddRange(AutoMapperTool.Map<List<inv_trans>, List<inventory_history>>(item.Value));
                }

                //缓存库存记录的物权方
                var skuGrpDatas = newHistorys.GroupBy(g => string.IsNullOrEmpty(g.SKU_OWNER_ID) ? g.OWNER_ID : g.SKU_OWNER_ID).ToDictionary(k => k.Key, v => v.Select(s => s.SKU_ID).Distinct().ToList());
                // The SKUs of the new rows are added to the owner cache before the loop below
                // reads SKU_NAME from it. The owner is SKU_OWNER_ID, or OWNER_ID when that is
                // empty.
                foreach (var skus in skuGrpDatas)
                {
                    ownerInfo.AddSkus(skus.Key, skus.Value.ToArray());
                }

                //新增到历史库存记录中
                foreach (var g in newHistorys)
                {
                    // New rows start with INV_DAYS 1 and no free storage days. The CREATED and
                    // UPDATED values set here are cleared again in InsertInventoryHistory.
                    g.INV_DAY = date.ToString("yyyy-MM-dd");
                    g.GUID = Guid.NewGuid().ToString("N");
                    g.STORAGE_GEN_MODE = StorageGenMode.DailyInv;
                    g.IS_BILLING = ConstCode.YN_N;
                    g.CREATED_BY = LoginUser.UserID;
                    g.CREATED_DATE = DateTime.Now;
                    g.UPDATED_BY = LoginUser.UserID;
                    g.UPDATED_DATE = DateTime.Now;
                    g.INV_DAYS = op;
                    g.FREE_STORAGE_DAYS = 0;
                    g.SKU_NAME = ownerInfo.GetSku(string.IsNullOrEmpty(g.SKU_OWNER_ID) ? g.OWNER_ID : g.SKU_OWNER_ID, g.SKU_ID).SKU_NAME;
                }
                historyList.AddRange(newHistorys);
                #endregion

                //将为0的库存记录删除
                var checkItems = new List<inventory_history>();
                // Only keys that appear in both groups are adjusted, and only their first existing
                // row receives the movements; duplicate rows of that key are summed in the merge
                // below.
                foreach (var g in invHistoryGrpDatas.Where(w => invTransGrpDatas.Keys.Contains(w.Key)))
                {
                    checkItems.Add(g.Value.First());
                }
                // The first existing row of each key receives the net quantity of its key's
                // movements. For example, 10 on hand plus movements of +5 and -3 gives 12.
                checkItems.ForEach(f => f.INV_QTY += invTransGrpDatas[CommonMethod.GenerateUniqueKey(f.LOT, f.LOC, f.LPN_ID, f.CASE_ID)].Sum(s => s.TRANS_QTY));

                // Merge step: each key keeps its first row, carrying the key's summed quantity,
                // and keys totalling zero or less are dropped. Rows of 4 and 6 under one key
                // become a single row of 10, while 3 on hand with a movement of -3 leaves 0 and
                // the key drops out of the snapshot.
                var checkRepeatItems = historyList.GroupBy(g => CommonMethod.GenerateUniqueKey(g.LOT, g.LOC, g.LPN_ID, g.CASE_ID)).ToDictionary(k => k.Key, v => v.ToList());
                historyList = new List<inventory_history>();
                foreach (var item in checkRepeatItems)
                {
                    //历史库存猜测会有数据因为意外事故导致多条记录，这儿处理汇总处理
                    if (item.Value != null && item.Value.Any())
                    {
                        var allQty = item.Value.Sum(p => p.INV_QTY);
                        if (allQty > 0)
                        {
                            var invHistory = item.Value.First();
                            invHistory.INV_QTY = allQty;
                            historyList.Add(invHistory);
                        }
                    }
                }
            }
            return historyList;
        }

        /// <summary>
        /// 执行库存记录
        /// </summary>
        /// <param name="list">需要操作的记录数</param>
        private void ExecInventoryHistory(List<inventory_history> list)
        {
            // Inserts in chunks of up to 20,000 rows. A failing chunk throws, so later chunks are
            // not inserted, while earlier chunks have already been committed by their tasks.
            var srcBatch = new BatchProcess<inventory_history>(list, 20000);
            while (!srcBatch.IsProcessEnd)
            {
                InsertInventoryHistoryThread(srcBatch.GetProcessData());
            }
        }

        /// <summary>
        /// 多线程执行库存记录
        /// </summary>
        /// <param name="historys">需要操作的记录数</param>
        private void InsertInventoryHistoryThread(List<inventory_history> historys)
        {
            if (historys == null || !historys.Any())
                return;

            // One task per 5,000 rows, kept between 1 and 5: 12,000 rows give 2 tasks, and 3,000
            // rows give 0, which becomes 1.
            var threadCount = 5;
            threadCount = historys.Count / 5000;
            threadCount = threadCount > 5 ? 5 : threadCount;
            threadCount = threadCount <= 0 ? 1 : threadCount;
            var dataDivide = new List<object>();

            #region 平均拆分数据
            // Splits the chunk into threadCount nearly equal lists, one list per task.
            var batch = new BatchProcess<inventory_history>(null, historys.Count);
            batch.Reset(historys);
            batch.DivideEqually(threadCount);
            while (!batch.IsProcessEnd)
            {
                dataDivide.Add(batch.GetProcessData());
            }
            #endregion

            // Each task receives the login user, the session id and the warehouse to set up its
            // own context. If any part fails, the chunk throws with the failure messages joined by
            // semicolons.
            var dataRes = MultiTaskFactory.GetResult<object, SyncResult>(dataDivide, (item, index) =>
            {
                return InsertInventoryHistory(index, item as List<inventory_history>, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), _whModel);
            });
            if (dataRes.Any(f => f.IS_OK == ConstCode.YN_N))
                throw new BusinessException(string.Join(";", dataRes.Where(f => f.IS_OK == ConstCode.YN_N).Select(f => f.ERROR_MSG)));
        }

        /// <summary>
        /// Sets INV_DAY_NEW to the date part of INV_DAY when it parses, so a yyyy-MM-dd string
        /// becomes midnight of that day; otherwise it falls back to the date part of CREATED_DATE.
        /// An empty INV_DAY leaves INV_DAY_NEW untouched.
        /// </summary>
        private void FillInvDayNew(inventory_history inventoryHistory)
        {
            if (string.IsNullOrEmpty(inventoryHistory.INV_DAY))
            {
                return;
            }

            if (DateTime.TryParse(inventoryHistory.INV_DAY, out DateTime invDay))
            {
                inventoryHistory.INV_DAY_NEW = Convert.ToDateTime(invDay.ToString("yyyy-MM-dd"));
            }
            else
            {
                inventoryHistory.INV_DAY_NEW = Convert.ToDateTime(inventoryHistory.CREATED_DATE.Value.ToString("yyyy-MM-dd"));
            }
        }

        private List<SyncResult> InsertInventoryHistory(int idx, List<inventory_history> historys, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh)
        {
            // FillInvDayNew has to run before CREATED_DATE is cleared, because it may fall back to
            // that value. The audit fields are emptied before AutoFillModelData runs on each row.
            foreach (var item in historys)
            {
                FillInvDayNew(item);
                item.CREATED_BY = null;
                item.CREATED_DATE = null;
                item.UPDATED_BY = null;
                item.UPDATED_DATE = null;
                item.IS_BILLING = ConstCode.YN_N;//默认为未出账 账单管理会修改
                new Quantum.FrameWorkCore.BaseClass.Service.BaseService().AutoFillModelData(item);
            }

            // Sets the passed login user and session for this task before its child container is
            // created.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            SyncResult syncResult = null;
            var syncResultList = new List<SyncResult>();
            // The child container gives this task its own repository and unit of work, committed
            // in a transaction of its own.
            using (var unityScope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var unitofWork = unityScope.Resolve<UnitOfWork<scmwmsContext>>();
                var repo = unityScope.Resolve<CrudRepositoryBase>();
                try
                {
                    repo.BatchInsert(historys.ToArray());

                    unitofWork.Commit(isUseTransaction: true);
                    syncResult = new SyncResult
                    {
                        IS_OK = ConstCode.YN_Y,
                        DATA = historys.Count
                    };
                    syncResultList.Add(syncResult);
                }
                catch (Exception e)
                {
                    // A failure is returned as a result naming the task index instead of being
                    // thrown, so the caller can gather the failures of all parts.
                    LogEx.LogInfo("插入库存快照异常" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(e, false));
                    try
                    {
                        unitofWork.Reset();
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogDebug(ex.Message);
                    }

                    syncResult = new SyncResult
                    {
                        IS_OK = ConstCode.YN_N,
                        ERROR_MSG = R($"线程:{idx}执行失败,失败信息:{e.Message}"),
                        DATA = historys.Count
                    };
                    syncResultList.Add(syncResult);
                }
            }

            return syncResultList;
        }

        /// <summary>
        /// 删除库存记录
        /// </summary>
        /// <param name="nowDate">需要删除快照的日期</param>
        private void DelInvHisAsync(string nowDate)
        {
            #region 查询当天库存快照是否存在
            // Collects the GUIDs of the day's daily-mode snapshot; when there are none, nothing is
            // deleted.
            var conditionItems = new List<ConditionItem>()
            {
                new ConditionItem(){Field="INV_DAY",Method=QueryMethod.EqualTo,Value=nowDate },
                new ConditionItem(){Field="STORAGE_GEN_MODE",Method=QueryMethod.EqualTo,Value=StorageGenMode.DailyInv },
            };
            var guids = CommonMethod.FetchAllData<inventory_history>(unity, conditionItems, "GUID",10000, true, "").Select(n => n.GUID).ToList();
            if (!guids.Any())
            {
                return;
            }
            #endregion

            // Deletes in chunks of 5,000 GUIDs. Each chunk is committed by its own tasks before
            // the next chunk starts, and a failing chunk throws and stops the rest.
            var srcBatch = new BatchProcess<string>(guids, 5000);

            while (!srcBatch.IsProcessEnd)
            {
                DeleteInventoryHistoryThread(srcBatch.GetProcessData());
            }
        }

        /// <summary>
        /// 多线程删除库存记录
        /// </summary>
        /// <param name="guids">需要删除的记录</param>
        private void DeleteInventoryHistoryThread(List<string> guids)
        {
            if (guids == null || !guids.Any())
                return;

            var threadCount = 5;
            // One task per 1,000 GUIDs, kept between 1 and 5: a full chunk of 5,000 gives 5 tasks,
            // 2,500 gives 2, and 800 gives 0, which becomes 1.
            threadCount = guids.Count / 1000;
            threadCount = threadCount > 5 ? 5 : threadCount;
            threadCount = threadCount <= 0 ? 1 : threadCount;
            var dataDivide = new List<object>();

            #region 平均拆分数据
            var batch = new BatchProcess<string>(null, guids.Count);
            batch.Reset(guids);
            batch.DivideEqually(threadCount);
            while (!batch.IsProcessEnd)
            {
                dataDivide.Add(batch.GetProcessData());
            }
            #endregion

            var dataRes = MultiTaskFactory.GetResult<object, SyncResult>(dataDivide, (item, index) =>
            {
                return DelInventoryHistory(index, item as List<string>, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), _whModel);
            });
            if (dataRes.Any(f => f.IS_OK == ConstCode.YN_N))
                throw new BusinessException(string.Join(";", dataRes.Where(f => f.IS_OK == ConstCode.YN_N).Select(f => f.ERROR_MSG)));
        }

        /// <summary>
        /// 删除库存记录执行方法
        /// </summary>
        private List<SyncResult> DelInventoryHistory(int idx, List<string> guids, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh)
        {
            // Same per-task pattern as InsertInventoryHistory: set the user, open a child
            // container, commit in its own transaction, and report a failure as a result.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            SyncResult syncResult = null;
            var syncResultList = new List<SyncResult>();
            using (var unityScope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var unitofWork = unityScope.Resolve<UnitOfWork<scmwmsContext>>();
                var repo = unityScope.Resolve<CrudRepositoryBase>();
                try
                {
                    // Deletes by GUID only, so exactly the rows found by DelInvHisAsync are
                    // removed.
                    repo.BatchDelete<inventory_history>(p => guids.Contains(p.GUID));

                    unitofWork.Commit(isUseTransaction: true);
                    syncResult = new SyncResult
                    {
                        IS_OK = ConstCode.YN_Y,
                        DATA = guids.Count
                    };
                    syncResultList.Add(syncResult);
                }
                catch (Exception e)
                {
                    LogEx.LogInfo("删除库存快照异常" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(e, false));
                    try
                    {
                        unitofWork.Reset();
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogDebug(ex.Message);
                    }

                    syncResult = new SyncResult
                    {
                        IS_OK = ConstCode.YN_N,
                        ERROR_MSG = R($"线程:{idx}执行失败,失败信息:{e.Message}"),
                        DATA = guids.Count
                    };
                    syncResultList.Add(syncResult);
                }
            }

            return syncResultList;
        }

        /// <summary>
        /// The first day of a range needs a stored daily snapshot on the day before it. An empty
        /// snapshot throws, which fails that day inside the loop.
        /// </summary>
        private void CheckInventoryHistoryExists(List<inventory_history> historys)
        {
            if (historys == null || !historys.Any())
            {
                throw new BusinessException(R("Inv_000205"));
            }

        }

        /// <summary>
        /// 删除应付: the storage payables of a rebuilt day and their detail lines, saved with this
        /// day's commit; nothing to do when none were billed.
        /// </summary>
        private void DeleteBillingPayables(List<billing_payable> payables)
        {
            if (payables == null || payables.Count == 0)
            {
                return;
            }
            var payableIds = payables.Select(p => p.PAYABLE_ID).ToList();
            // Detail lines are selected by PAYABLE_ID and queued for deletion before their header
            // rows.
            unitofWorkWrap.Delete(repo.GetByQuery<billing_payable_detail>(d => payableIds.Contains(d.PAYABLE_ID)));
            unitofWorkWrap.Delete(payables);
        }

        /// <summary>
        /// 删除应收: the storage receivables of a rebuilt day and their detail lines, saved with
        /// this day's commit; nothing to do when none were billed.
        /// </summary>
        private void DeleteBillingReceivables(List<billing_receivable> receivables)
        {
            if (receivables == null || receivables.Count == 0)
            {
                return;
            }
            var receivableIds = receivables.Select(p => p.RECEIVABLE_ID).ToList();
            // Detail lines are selected by RECEIVABLE_ID and queued for deletion before their
            // header rows.
            unitofWorkWrap.Delete(repo.GetByQuery<billing_receivable_detail>(d => receivableIds.Contains(d.RECEIVABLE_ID)));
            unitofWorkWrap.Delete(receivables);
        }

        /// <summary>
        /// Throws the same message when either list is non-empty. The caller passes only bills
        /// whose status is not 10 and calls this before the day loop, so a throw stops the whole
        /// range.
        /// </summary>
        private void CheckHasGenerateBill(List<billing_payable> payableBills, List<billing_receivable> receivableBills)
        {
            if (payableBills != null && payableBills.Any())
            {
                throw new BusinessException(R("所选日期范围存在非开放状态的凭证,请检查!"));
            }
            if (receivableBills != null && receivableBills.Any())
            {
                throw new BusinessException(R("所选日期范围存在非开放状态的凭证,请检查!"));
            }
        }

        /// <summary>
        /// Lists yyyy-MM-dd strings from startDate to endDate inclusive, one per day, and returns
        /// an empty list when startDate is after endDate. The strings are matched against INV_DAY
        /// in the billed-row query.
        /// </summary>
        private List<string> GetBetweenDays(DateTime startDate, DateTime endDate)
        {
            List<string> result = new List<string>();
            while (startDate <= endDate)
            {
                result.Add(startDate.ToString("yyyy-MM-dd"));
                startDate = startDate.AddDays(1);
            }
            return result;
        }
        #endregion
    }
}
