/*
 * Confirms a batch of replenishment tasks by id for one warehouse. It takes warehouse locks and
 * can lock each task, then loads the tasks and spreads a requested quantity across them. It checks
 * the target locations and, for each owner group, creates or reuses move orders and marks the
 * tasks complete in a transaction. The move orders are confirmed on background scopes. A separate
 * "AVA" path handles one task without a transaction. Afterwards, when isSplit is "Y", tasks with
 * an unconfirmed remainder are split into new tasks, and stock-up details at each target location
 * are notified. The class fields replenishmentAdditionalProcess and mergeId are shared across
 * these steps.
 */
using SCM.WMS7.DTO;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.ValueInjection;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.ConfirmReplenishmentAdditionalProcess;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{ 
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        
        /// <summary>
        /// Returns one SyncResult per task it handled: "Y" for a confirmed or newly split task, "N"
        /// for a task whose lock failed. A location failure instead returns a single "N" entry that
        /// has no DATA_ID. When repqty is 0, each task confirms its own REP_QTY. When uomid is
        /// given, repqty counts units of that pack UOM rather than base units. Failures inside the
        /// transaction part are rethrown as BusinessException.
        /// </summary>
        public List<SyncResult> ReplenishmentConfirm(IWmsWorkContext unity, List<string> keyValues, decimal repqty = 0, string toloc = null, string tolpnid = null, string tocaseid = null, string uomid = null, WHConfigQueryDTO wh = null
    , string isSplit = "Y", string IsAvaInv = null, ReplenishmentOptions options = null)
        {
            // A default options object is created so that the later writes to ToLoc, OrgFromLpnId
            // and OrgToLoc, and the reads of FromLpnId and IsSplitNew, never meet null.
            if (options == null)
            {
                options = new ReplenishmentOptions();
            }
            options.ToLoc = toloc;
            // The additional-process field is resolved once per service instance. SetOptions runs
            // only on that first resolution, so later calls on the same instance reuse the
            // processor that was set up then.
            if (replenishmentAdditionalProcess == null)
            {
                replenishmentAdditionalProcess = unity.Resolve<IConfirmReplenishmentAdditionalProcess>();
                replenishmentAdditionalProcess.SetOptions(options);
            }
            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            CacheManager.GetCache();

            // The warehouse id comes from the request's WH_GID when one is given; otherwise it
            // comes from the session's warehouse. A session warehouse with no id gives an empty
            // string.
            string whGid = null;
            //判断请求是通过网页还是接口
            if (wh != null && !string.IsNullOrEmpty(wh.WH_GID))
            {
                whGid = wh.WH_GID;
            }
            else
            {
                DTO_WMS_WAREHOUSE_INFO whInfo = Contract.Common.CommonHelper.GetWarehouseFromSession();
                whGid = whInfo.WH_GID ?? string.Empty;
            }

            var ResList = new List<SyncResult>();
            // This setting switch decides whether each task id is locked on its own before
            // processing (the branch below) or all ids are taken without locking.
            var isSkipLocRecordLockControl = CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10143");
            // Takes a warehouse-scoped "WaveStockup" lock with an expiry of 10 and a related
            // condition. The using disposes the manager before the next lock is taken.
            using (var l = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("WaveStockup"))
            {
                l.SetWhId(SCM.WMS7.Service.Common.CommonMethod.GetWhGid(unity));
                l.SetExpireTime(10);
                l.SetRelatedCondition(true);
                l.Lock();
            }
            // Does the same for the warehouse-scoped "PickTask" lock.
            using (var lp = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PickTask"))
            {
                lp.SetWhId(SCM.WMS7.Service.Common.CommonMethod.GetWhGid(unity));
                lp.SetExpireTime(10);
                lp.SetRelatedCondition(true);
                lp.Lock();
            }
            // The "ProcessingReplenishment" counter is incremented for this warehouse. Its using
            // block wraps all of the remaining work, so every return below leaves through its
            // disposal.
            using (var ca = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<ReplenishmentOperationDesc>("ProcessingReplenishment"))
            {
                ca.SetWhId(SCM.WMS7.Service.Common.CommonMethod.GetWhGid(unity));
                ca.Increment();
                // One "ConfirmReplenishment" lock manager is re-initialised for each task id in
                // the loop below.
                using (var l = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ReplenishmentOperationDesc>("ConfirmReplenishment"))
                {
                    l.SetWhId(SCM.WMS7.Service.Common.CommonMethod.GetWhGid(unity));
                    List<string> replist = new List<string>();

                    // Each id whose lock throws, after the RetyThreeTimes condition, gets an "N"
                    // result carrying the exception message and is left out of replist. The other
                    // ids go on. Example: for ids A, B and C where B cannot be locked, replist
                    // holds A and C, and ResList already holds B's failure.
                    if (isSkipLocRecordLockControl)
                    {
                        //对每一行的作业进行加锁，锁定成功后添加入批量处理集合中
                        foreach (var item in keyValues)
                        {
                            try
                            {
                                l.Init(item, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                                l.Lock();
                                replist.Add(item);
                            }
                            catch (Exception ex)
                            {
                                var result = new SyncResult
                                {
                                    IS_OK = "N",
                                    DATA_ID = item,
                                    ERROR_MSG = ex.Message,
                                };
                                ResList.Add(result);
                            }
                        }
                    }
                    else
                    {
                        // ToList copies the caller's ids, so adding to or changing replist never
                        // touches keyValues.
                        replist = keyValues.ToList();
                    }
                    // With no ids, or when every lock failed, nothing is loaded and ResList
                    // (holding only lock failures) is returned at the end of the block.
                    if (replist != null && replist.Any())
                    {
                        var unitOfWork = unity.Resolve<WMSUnitOfWork>();

                        var uowWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

                        var replenishmentCrud = unity.Resolve<WMSCrudRepository>();
                        var invMoveCrud = unity.Resolve<CrudRepository<inv_move>>();
                        var invFunction = unity.Resolve<SCM.WMS7.Service.Inv.InvFunction>();
                        var repo = unity.Resolve<CrudRepositoryBase>();
                        List<replenishment> replenishmentList = null;

                        SearchParameters searchParameters = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters();
                        replenishment orgRepl = new replenishment();

                        // Both paths below query the tasks through this single InList condition on
                        // REPLENISHMENT_ID.
                        searchParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "REPLENISHMENT_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.InList, Value = replist.ToArray() });
                        // Ids are added here only after their owner group's transaction commits.
                        // The split step later reloads exactly these ids.
                        var sprepids = new List<string>();  //完成移库的补货任务列表

                        // The "AVA" match ignores case. On this path only the first matched task
                        // by REPLENISHMENT_ID is handled, and the others get no result. It is read
                        // with AsNoTracking, the status filter used below is not applied, and no
                        // transaction or commit is opened.
                        if (!string.IsNullOrEmpty(IsAvaInv) && IsAvaInv.ToUpper() == "AVA")
                        {
                            var replenishmentQuery = unitOfWork.DataContext.replenishment.AsNoTracking().Where(searchParameters.QueryModel, "");

                            var rep = replenishmentQuery.OrderBy(o => o.REPLENISHMENT_ID).FirstOrDefault();
                            CheckEditSetting(unity, rep, toloc, options);
                            // A pack UOM converts the quantity to base units. Example: repqty 3
                            // with a PACK_QTY of 12 for that UOM gives 36.
                            decimal actualRepQty = repqty;
                            if (uomid != null && !string.IsNullOrWhiteSpace(uomid))
                            {
                                var packDetail = SCM.WMS7.Service.Common.CacheMethod.GetPackDetailList(rep.PACK_ID, unity).FirstOrDefault(s => s.UOM == uomid);
                                actualRepQty = (repqty * SCM.WMS7.Service.Common.CommonMethod.GetDecValue(packDetail.PACK_QTY));
                            }

                            // The ORIGINAL_ fields are filled only when empty, so a task confirmed
                            // again keeps its first source LPN and target location.
                            if (string.IsNullOrEmpty(rep.ORIGINAL_FROM_LPN_ID))
                            {
                                rep.ORIGINAL_FROM_LPN_ID = rep.FROM_LPN_ID;
                            }
                            if (string.IsNullOrEmpty(rep.ORIGINAL_TO_LOC))
                            {
                                rep.ORIGINAL_TO_LOC = rep.TO_LOC;
                            }
                            // Task quantity and planned quantity are both set to the given amount.
                            // With the default repqty of 0 both become 0.
                            rep.REP_TASK_QTY = actualRepQty;
                            rep.REP_QTY = actualRepQty;
                            if (!string.IsNullOrEmpty(toloc))
                            {
                                rep.TO_LOC = toloc;
                            }
                            // On this path the target LPN is always the source LPN, and the
                            // tolpnid argument is not used.
                            rep.TO_LPN_ID = rep.FROM_LPN_ID;
                            if (tocaseid != null && !string.IsNullOrWhiteSpace(tocaseid))
                            {
                                rep.TO_CASE_ID = tocaseid;
                            }
                            var repList = new List<replenishment> { rep };
                            FillingLotAttribute(repList);
                            // The "Y" result is added before the move orders are confirmed. Each
                            // move runs on its own background scope, and any failure there is only
                            // logged.
                            var invMoveDTOs = ReplenishmentMove(wh, unity, unitOfWork, repList, out var isNewInvMove);
                            ResList.Add(new SyncResult
                            {
                                WH_ID = "",
                                DATA_ID = rep.REPLENISHMENT_ID,
                                DATA_LINE_ID = "",
                                IS_OK = "Y",
                                ERROR_MSG = C.R("InvInfoService_000650")
                            });
                            foreach (var invMoveDTO in invMoveDTOs)
                            {
                                ScopedTask.Run(taskUnity =>
                                {
                                    InvMoveAccomplishAsync(taskUnity, invMoveDTO);
                                });
                            }

                            return ResList;
                        }

                        // hasRepQty records whether a quantity was given at all, because repqty
                        // itself is used up in the loop below. Once it reaches 0, the loop stops
                        // and the remaining tasks join no owner group.
                        var hasRepQty = repqty > decimal.Zero;
                        try
                        {
                            // Tasks in status 40 or 150 are filtered out and get no result entry.
                            // The query is tracked, so the edits below are saved by the unit of
                            // work commit.
                            var status1 = new List<string> { "40", "150" };
                            var allreproms = unitOfWork.DataContext.replenishment.Where(searchParameters.QueryModel, "").OrderBy(o => o.REPLENISHMENT_ID)
                           .Where(q => !status1.Contains(q.REPLENISHMENT_STATUS_SC));
                            replenishmentList = allreproms.ToList();
                            var savereplenishmentList = allreproms.ToList();
                            // Preloading, the template check and each task's edit check run before
                            // anything changes. A throw from any of them reaches the outer catch
                            // and becomes a BusinessException.
                            PreReplenshmentLoadData(unity, replenishmentList);
                            CheckReplenishmentTemplateExist(replenishmentList);
                            foreach (var item in replenishmentList)
                            {
                                CheckEditSetting(unity, item, toloc, options);
                            }
                            // The LPN inventory quantity is checked only when exactly one task was
                            // loaded.
                            if (replenishmentList.Count == 1)
                            {
                                var rep = replenishmentList.First();
                                CheckReplenishmentLpnInvQty(unity, rep, options);
                            }
                            var ownerReplenishmentDic = new Dictionary<string, List<replenishment>>();

                            // For a single task the original source LPN and target location are
                            // kept in options. When options.FromLpnId is set, the untouched task
                            // is first copied into orgRepl, which the IsSplitNew split uses later,
                            // and only then is the source LPN replaced.
                            if (replenishmentList.Count == 1)
                            {
                                options.OrgFromLpnId = replenishmentList[0].FROM_LPN_ID;
                                options.OrgToLoc = replenishmentList[0].TO_LOC;
                                if (!string.IsNullOrEmpty(options?.FromLpnId))
                                {
                                    orgRepl = SCM.WMS7.Service.Common.CommonMethod.MapData<replenishment, replenishment>(replenishmentList[0], orgRepl);
                                    replenishmentList[0].FROM_LPN_ID = options?.FromLpnId;
                                }
                            }
                            foreach (var item in replenishmentList)
                            {
                                // This check ends the loop once the given quantity has been fully
                                // spread. Without a given quantity, hasRepQty is false and every
                                // task is processed.
                                if (hasRepQty && repqty <= decimal.Zero)
                                {
                                    break;
                                }
                                if (string.IsNullOrEmpty(item.ORIGINAL_FROM_LPN_ID))
                                {
                                    item.ORIGINAL_FROM_LPN_ID = item.FROM_LPN_ID;
                                }
                                if (string.IsNullOrEmpty(item.ORIGINAL_TO_LOC))
                                {
                                    item.ORIGINAL_TO_LOC = item.TO_LOC;
                                }
                                if (!string.IsNullOrEmpty(toloc))
                                {
                                    item.TO_LOC = toloc;
                                }
                                if (tolpnid != null && !string.IsNullOrWhiteSpace(tolpnid))
                                {
                                    item.TO_LPN_ID = tolpnid;
                                }
                                if (tocaseid != null && !string.IsNullOrWhiteSpace(tocaseid))
                                {
                                    item.TO_CASE_ID = tocaseid;
                                }
                                // With a UOM, the remainder (REP_QTY minus REP_CONFIRM_QTY) is
                                // compared with repqty converted to base units. Example: repqty 2
                                // with PACK_QTY 6 gives 12. Task A has 10 left, so its REP_QTY
                                // becomes 10 and repqty is reduced by 10/6 to about 0.333. Task B
                                // has 20 left, so its REP_QTY becomes about 2 and repqty becomes
                                // 0.
                                if (uomid != null && !string.IsNullOrWhiteSpace(uomid))
                                {
                                    if (repqty > 0)
                                    {
                                        var packDetail = SCM.WMS7.Service.Common.CacheMethod.GetPackDetailList(item.PACK_ID, unity).FirstOrDefault(s => s.UOM == uomid);
                                        decimal? replan = item.REP_QTY - item.REP_CONFIRM_QTY;
                                        decimal? convQty = repqty * packDetail.PACK_QTY;
                                        if (replan > decimal.Zero)
                                        {
                                            if (replan >= convQty)
                                            {
                                                item.REP_QTY = convQty;
                                                repqty = decimal.Zero;
                                            }
                                            else
                                            {
                                                item.REP_QTY = replan;
                                                repqty = SCM.WMS7.Service.Common.CommonMethod.GetDecReduce(repqty, (replan / packDetail.PACK_QTY));
                                            }

                                        }
                                    }
                                }
                                else if (repqty > decimal.Zero)
                                {
                                    // In base units the same spreading applies. Example: repqty 15
                                    // over tasks with 10 and 8 left gives A a REP_QTY of 10 with 5
                                    // remaining, then B a REP_QTY of 5 with 0 remaining. A task
                                    // with no positive remainder keeps its REP_QTY but still joins
                                    // its owner group.
                                    var t = item.REP_QTY - item.REP_CONFIRM_QTY;
                                    if (t > decimal.Zero)
                                    {
                                        if (t >= repqty)
                                        {
                                            item.REP_QTY = repqty;
                                            repqty = decimal.Zero;
                                        }
                                        else
                                        {
                                            item.REP_QTY = t;
                                            repqty = SCM.WMS7.Service.Common.CommonMethod.GetDecReduce(repqty, t);
                                        }
                                    }
                                }
                                // The quantity-edit check runs after REP_QTY has been adjusted,
                                // together with the isSplit flag.
                                CheckEditReplenishmentQuantitySetting(item, isSplit);

                                // Tasks are grouped by owner. Each owner group is confirmed in its
                                // own transaction below.
                                if (ownerReplenishmentDic.ContainsKey(item.OWNER_ID))
                                {
                                    ownerReplenishmentDic[item.OWNER_ID].Add(item);
                                }
                                else
                                {
                                    ownerReplenishmentDic.Add(item.OWNER_ID, new List<replenishment> { item });
                                }
                            }

                            try
                            {
                                // Target locations are loaded in a single query, and then each
                                // task is validated with its adjusted REP_QTY. The first failure
                                // returns at once: nothing has been committed, and the earlier
                                // lock-failure results stay in the list.
                                var locsids = replenishmentList.Select(s => s.TO_LOC).Distinct().ToList();
                                var locList = repo.GetByQuery<location>(q => locsids.Contains(q.LOC));
                                foreach (var item in replenishmentList)
                                {
                                    SCM.WMS7.Service.Common.CommonMethod.LocValidate(item, nameof(item.TO_LOC), unitOfWork, locList.FirstOrDefault(f => f.LOC == item.TO_LOC), true, null, null, item.REP_QTY);
                                }
                            }
                            catch (Exception ex)
                            {
                                ResList.Add(new SyncResult
                                {
                                    IS_OK = "N",
                                    ERROR_MSG = ex.Message
                                });
                                return ResList;
                            }

                            if (ownerReplenishmentDic.Count > 0)
                            {
                                var shippingWaveService = unity.Resolve<IShippingWaveService>();

                                foreach (var ownerReplenishments in ownerReplenishmentDic)
                                {
                                    // Each owner group gets a ReadCommitted transaction. If a
                                    // later group fails, groups that committed earlier stay
                                    // committed, because the throw below ends the loop.
                                    var tran = unitOfWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                                    try
                                    {
                                        // Quantity left over after spreading is added to the
                                        // group's first task. Example: repqty 15 against a single
                                        // task with 10 left sets REP_QTY to 10, leaves 5, and this
                                        // step raises REP_QTY to 15.
                                        if (repqty > decimal.Zero)
                                        {
                                            var rep = ownerReplenishments.Value[0];
                                            rep.REP_QTY += repqty;
                                        }
                                        var realLpnReps = ownerReplenishments.Value;
                                        var realLpnRepList = new List<replenishment>();
                                        // Move orders are created from detached copies. Any
                                        // MOVE_ID assigned in ReplenishmentMove is set on the
                                        // copies, not on the tracked tasks.
                                        foreach (var rep in realLpnReps)
                                        {
                                            var newReplenishment = new replenishment();
                                            SCM.WMS7.DTO.AutoMapper.Extend(newReplenishment, rep);
                                            realLpnRepList.Add(newReplenishment);
                                        }
                                        FillingLotAttribute(realLpnRepList);
                                        var invMoveList = ReplenishmentMove(wh, unity, unitOfWork, realLpnRepList, out var isNewInvMove);
                                        // Each task's move takes its REP_QTY: that is the quantity
                                        // confirmed, before the difference is taken from it.
                                        ownerReplenishments.Value.ForEach(rep => rep.REP_CONFIRM_QTY = rep.REP_QTY);

                                        ownerReplenishments.Value.ForEach(SetReplenishmentMergeInfo);
                                        ownerReplenishments.Value.ForEach(CopyReplenishmentToProcessedHistory);
                                        // REP_CONFIRM_QTY was just set equal to REP_QTY, so this
                                        // stores "0". When REP_QTY is null, the null difference
                                        // gives an empty string.
                                        ownerReplenishments.Value.ForEach(diff => { diff.COMPLETED_DIFFERENCE = (diff.REP_QTY - diff.REP_CONFIRM_QTY).ToString(); });
                                        // A merge number is drawn for each owner group and kept in
                                        // the shared mergeId field.
                                        mergeId = _nextNumberGenService.GenNextNumStr("REPLENISHMENT_MERGE", wh);
                                        ownerReplenishments.Value.ForEach(SetCompletedReplenishment);

                                        // The unit of work, the wrapper and then the database
                                        // transaction are committed in that order. Results and
                                        // sprepids are recorded only after all three succeed.
                                        unitOfWork.Commit();
                                        uowWrap.Commit();
                                        tran.Commit();
                                        foreach (var rep in ownerReplenishments.Value)
                                        {
                                            sprepids.Add(rep.REPLENISHMENT_ID);
                                            ResList.Add(new SyncResult
                                            {
                                                WH_ID = "",
                                                DATA_ID = rep.REPLENISHMENT_ID,
                                                DATA_LINE_ID = "",
                                                IS_OK = "Y",
                                                ERROR_MSG = C.R("InvInfoService_000650")
                                            });
                                        }
                                        // The move orders are confirmed only after the commit,
                                        // each on its own background scope.
                                        foreach (var invMoveDTO in invMoveList)
                                        {
                                            ScopedTask.Run(taskUnity =>
                                            {
                                                InvMoveAccomplishAsync(taskUnity, invMoveDTO);
                                            });
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Reset drops pending changes before the rollback. A
                                        // failure in either step is only logged at debug level, so
                                        // the original error is the one rethrown.
                                        try
                                        {
                                            UnitOfWorkExtension.Reset(unitOfWork);
                                            tran.Rollback();
                                        }
                                        catch (Exception ex2)
                                        {
                                            LogEx.LogDebug(ex2.Message);
                                        }

                                        throw new BusinessException(ex.Message.ToString());
                                    }
                                }
                                // Only successful entries are post-processed. Each one is matched
                                // back to its loaded task by id, and the lock-failure entries are
                                // skipped.
                                foreach (var item in ResList.Where(w => w.IS_OK == "Y").ToList())
                                {
                                    var repModel = replenishmentList.FirstOrDefault(s => s.REPLENISHMENT_ID == item.DATA_ID);
                                    //订单且不是完成移库直接处理SO
                                    if (repModel.REPLENISHMENT_MODE.Equals("ORDER"))
                                    {

                                        if (!string.IsNullOrEmpty(repModel.SHIPPING_ORDER_ID))
                                        {
                                            ScopedTask.Run(taskUnity =>
                                            {
                                            });
                                        }

                                        var task = new ScopedTask(() =>
                                        {
                                        });
                                    }

                                    ScopedTask.Run(taskUnity =>
                                    {
                                    });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // This wraps errors from loading, checking and the owner transactions,
                            // including the BusinessException already thrown above, keeping only
                            // the message.
                            throw new BusinessException(ex.Message.ToString());
                        }

                        // The committed tasks are reloaded, and the ones whose task quantity
                        // exceeds their confirmed quantity are kept. Example: REP_TASK_QTY 20 with
                        // REP_CONFIRM_QTY 12 leaves 8 to split.
                        if (isSplit == "Y")
                        {
                            var replenishmentWarnings = unitOfWork.DataContext.replenishment.Where(s => sprepids.Contains(s.REPLENISHMENT_ID)).ToList();
                            if (replenishmentWarnings.Any())
                            {
                                replenishmentWarnings.ForEach(s =>
                                 {
                                     ValueInjecter.FromUpdated(s).ToTarget(s);
                                 });
                                replenishmentWarnings = replenishmentWarnings.Where(w => (w.REP_TASK_QTY - w.REP_CONFIRM_QTY) > decimal.Zero).ToList();
                            }

                            if (replenishmentWarnings.Any())
                            {
                                // From here the results list only the new split tasks; the earlier
                                // confirmations and lock failures are dropped.
                                ResList.Clear();
                                //订单余量补货转换的工单
                                var bulkReps = new List<replenishment>();
                                // The organisation-specific split is used only when options ask
                                // for it and exactly one task was loaded. It starts from orgRepl,
                                // the copy taken before the source LPN was replaced.
                                if (options.IsSplitNew && replenishmentList.Count == 1)
                                {
                                    foreach (var replenishmentWarning in replenishmentWarnings)
                                    {
                                        var newReplenishment = OrganizationSplitReplenishment(replenishmentWarning, orgRepl);
                                        bulkReps.Add(newReplenishment);

                                        ResList.Add(new SyncResult
                                        {
                                            WH_ID = "",
                                            DATA_ID = newReplenishment.REPLENISHMENT_ID,
                                            DATA_LINE_ID = "",
                                            IS_OK = "Y",
                                            ERROR_MSG = C.R("InvInfoService_000650")
                                        });
                                    }
                                }
                                else
                                {
                                    foreach (var replenishmentWarning in replenishmentWarnings)
                                    {
                                        // In the default split the copy holds only the remainder.
                                        // Example: 20 minus 12 gives REP_TASK_QTY 8, REP_QTY 8 and
                                        // REP_CONFIRM_QTY 0. It returns to its source location on
                                        // the same LPN in STD mode with Assign status, and its
                                        // order and wave links are cleared.
                                        var newReplenishment = SCM.WMS7.Service.Common.CommonMethod.MapData<replenishment, replenishment>(replenishmentWarning, new replenishment());
                                        newReplenishment.REPLENISHMENT_ID += "C1";//增加区别，避免再次直接补货领取到订单余量
                                        newReplenishment.REP_TASK_QTY = newReplenishment.REP_TASK_QTY - newReplenishment.REP_CONFIRM_QTY;
                                        newReplenishment.REP_QTY = newReplenishment.REP_TASK_QTY;
                                        newReplenishment.REP_CONFIRM_QTY = 0;
                                        newReplenishment.REPLENISHMENT_MODE = "STD";
                                        newReplenishment.REPLENISHMENT_STATUS_SC = ReplenishmentStatus.Assign.ToString();
                                        newReplenishment.MOVE_ID = "";
                                        newReplenishment.TO_LOC = newReplenishment.FROM_LOC;
                                        newReplenishment.TO_LOT = "";
                                        newReplenishment.TO_CASE_ID = "N/A";
                                        newReplenishment.TO_KEY_LOT = "";
                                        newReplenishment.TO_LPN_ID = newReplenishment.FROM_LPN_ID;
                                        newReplenishment.IS_PRINT = "N";
                                        newReplenishment.ASSIGN_BY = user.UserID;
                                        newReplenishment.ASSIGN_DATE = DateTime.Now;
                                        newReplenishment.SHIPPING_ORDER_ID = "";
                                        newReplenishment.WAVE_ID = "";
                                        newReplenishment.ORDER_LINE_ID = 0;
                                        AutoFillModelData(newReplenishment, true);
                                        bulkReps.Add(newReplenishment);

                                        ResList.Add(new SyncResult
                                        {
                                            WH_ID = "",
                                            DATA_ID = newReplenishment.REPLENISHMENT_ID,
                                            DATA_LINE_ID = "",
                                            IS_OK = "Y",
                                            ERROR_MSG = C.R("InvInfoService_000650")
                                        });

                                    }
                                }
                                if (bulkReps.Any())
                                {
                                    // The new tasks are batch-inserted and saved with a unit of
                                    // work commit, outside any explicit transaction.
                                    replenishmentCrud.BatchInsert(bulkReps.ToArray());
                                }
                                unitOfWork.Commit();
                            }
                        }

                        // Every loaded task is checked, including tasks skipped once the quantity
                        // ran out. Stock-up details for the same owner and SKU at the task's
                        // target location in New or PartStockup status are notified with the
                        // confirmed quantity, and a null confirmed quantity is sent as 0.
                        var shippingStockupDetailRepo = unity.Resolve<CrudRepository<shipping_stockup_detail>>();
                        var stockupStatus = new int[] {
                            OrderStockupStatus.New,
                            OrderStockupStatus.PartStockup
                            };

                        var msgcenter = new SCM.WMS7.Service.Common.Processor.MessageCenter.ShippingStockupDetailReplenishmentMessage(unity);
                        foreach (var item in replenishmentList)
                        {
                            var shippingStockupDetails = shippingStockupDetailRepo.GetByQuery(n => n.OWNER_ID == item.OWNER_ID
                            && n.SKU_ID == item.SKU_ID
                            && n.LOC == item.TO_LOC
                            && stockupStatus.Contains(n.STOCKUP_STATUS_SC));
                            foreach (var shippingStockupDetail in shippingStockupDetails)
                            {
                                // Each notification's failure is swallowed, so a single failed
                                // message does not stop the others or undo the confirm.
                                try
                                {
                                    msgcenter.Init(shippingStockupDetail, item.REP_CONFIRM_QTY.GetValueOrDefault());
                                    msgcenter.Push();
                                    msgcenter.Send();
                                }
                                catch (Exception) { }
                            }
                        }

                        return ResList;
                    }
                    // This return is reached only when replist is empty.
                    return ResList;
                }
            }
        }

        /// <summary>
        /// The move orders that carry the confirmed replenishment tasks' stock from source to target:
        /// a task's own move order (MOVE_ID, made when the task took up stock) or one created and
        /// allocated for it now (CreateInvMoveOrderAndAllocated). Returns the move ids, which
        /// InvMoveAccomplishAsync confirms afterwards; isNewInvMove tells whether one was created here.
        /// </summary>
        private List<string> ReplenishmentMove(WHConfigQueryDTO wh, IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, List<replenishment> replenishments, out bool isNewInvMove)
        {
            // isNewInvMove becomes true when any task had no MOVE_ID and one was created for it.
            isNewInvMove = false;
            var moveIds = new List<string>();
            foreach (var rep in replenishments)
            {
                if (string.IsNullOrEmpty(rep.MOVE_ID))
                {
                    rep.MOVE_ID = CreateInvMoveOrderAndAllocated(rep, unity, unitOfWork);
                    isNewInvMove = true;
                }
                // Move ids are kept once each, in order of first appearance, so tasks that share a
                // move order get it confirmed only once.
                if (!moveIds.Contains(rep.MOVE_ID))
                {
                    moveIds.Add(rep.MOVE_ID);
                }
            }
            return moveIds;
        }

        /// <summary>
        /// Confirms a replenishment's move order in the given (background) scope; failures are logged. The task
        /// keeps its per-request values (PerRequestData) apart from the request's, which flow into every task it
        /// starts: the moves of one confirm run at once, and their stock transactions' subscriber kept its
        /// processors there (OMSTransDataSubscriberMap), so two tasks shared one processor and each other's context
        /// ("A second operation was started on this context instance": one move was lost). Only the request's
        /// warehouse is carried over.
        /// </summary>
        private void InvMoveAccomplishAsync(IWmsWorkContext unity, string moveId)
        {
            var warehouse = PerRequestData.GetCallContextValue("WmsWareHouses");
            PerRequestData.Clear();
            PerRequestData.SetCallContextValue("WmsWareHouses", warehouse);
            var results = unity.Resolve<InvInfoService>().Confirm(new List<string> { moveId }, unity.Resolve<WHConfigQueryDTO>());
            // Each failed move is logged as its id followed by the error messages joined with
            // semicolons, for example "M1:err1;err2".
            var failures = results.Where(r => r.IS_OK == "N").ToList();
            if (failures.Count > 0)
            {
                LogEx.LogInfo(moveId + ":" + string.Join(";", failures.Select(f => f.ERROR_MSG)));
            }
        }

        /// <summary>
        /// Marks a confirmed replenishment task complete, as ReplenishmentServiceNew completes a task
        /// after its move: status Conmplete, executed by the user now, audit fields filled.
        /// </summary>
        private void SetCompletedReplenishment(replenishment rep)
        {
            rep.REPLENISHMENT_STATUS_SC = ReplenishmentStatus.Conmplete.ToString();
            // With no logged-in user, EXECUTE_BY is set to null.
            rep.EXECUTE_BY = UserContext.GetLoginUser()?.UserID;
            rep.EXECUTE_DATE = DateTime.Now;
            AutoFillModelData(rep);
        }

        /// <summary>
        /// Stamps a replenishment of a merged owner group with its merge data. The replenishment row has no merge
        /// column, the merge number (mergeId) is drawn only after this step, and no event code, message or table of
        /// the tree takes merge data, so there is nothing to stamp: the step does no work and lets the confirm go on.
        /// </summary>
        private void SetReplenishmentMergeInfo(replenishment rep)
        {
        }

        /// <summary>
        /// Copies a processed replenishment into its history. No processed-history table, event code or message of
        /// the tree takes it (replenishment_log is the generation log), and the completed row itself stays in
        /// replenishment with its status, executor and date (SetCompletedReplenishment): the step does no work and
        /// lets the confirm go on.
        /// </summary>
        private void CopyReplenishmentToProcessedHistory(replenishment rep)
        {
        }
    }
}
