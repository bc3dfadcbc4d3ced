/*
 * Aggregates a lot-attribute stock view into totals per lot and SKU. It also freezes and releases
 * inventory holds in batches, reporting each item as a SyncResult with IS_OK "Y" or "N" instead of
 * throwing. The public entry points build InvHoldEditDTO lists and pass them to SaveExecuteHold or
 * SaveExecuteUnHold. Those methods run InvFunction on each item in its own transaction, commit the
 * unit of work before the transaction, and write event logs on a ScopedTask. Private helpers hold
 * stock for the first count and the recount of a stock count, and release count holds as the count
 * changes status.
 */
using SCM.WMS7.DTO;
using System;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using Quantum.Framework;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Cache;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using ExpressionExtend;
using SCM.Contract.Common.ObjectExpress;
using Quantum.FrameWorkCore.MemCache;
using SCM.WMS7.Service.Millction;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.Service.Outb;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.DataCache;
using SCM.WMS7.DTO.Query;
using SCM.Contract.Common;
using Quantum.Applications;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Bas;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.JsonEx;
using AutoMapper.QueryableExtensions;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Inv;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// （B）库存信息
    /// </summary>
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        #region 补充函数
        /// <summary>
        /// 获取aq_vinv_lotattribute05按条件查询的视图数据
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<AQ_VInvKeyLotQueryDTO> GetAQInvKeyLotQueryDTOList(SearchParameters seachParameters)
        {
            // Holds the merged rows: one row per (LOT_ATTR05, SKU_ID) pair, followed by every row
            // whose LOT_ATTR05 is empty, left unchanged.
            var mapQueryList = new List<aq_vinv_lotattribute05>();
            // The whole filtered view is materialized, so grouping and sorting happen in memory.
            List<aq_vinv_lotattribute05> queryList = UnityTool.GetUnityContainer().Resolve<CrudRepositoryBase>().GetQueryableByQuery<aq_vinv_lotattribute05>(seachParameters).ToList(); // 查询数据
            //统计lot有引用的数量
            foreach (var listOut in queryList.Where(x => !string.IsNullOrEmpty(x.LOT_ATTR05)).GroupBy(x => new { x.LOT_ATTR05, x.SKU_ID }))
            {
                // The first row of each group carries the group's totals, and its other columns
                // keep that row's own values. For example, rows for lot L1 and SKU S with INV_QTY
                // 5 and 3 become one row with INV_QTY 8.
                aq_vinv_lotattribute05 aq_Vinv_LotattributeModel = listOut.First();
                aq_Vinv_LotattributeModel.INV_QTY = listOut.Sum(x => x.INV_QTY);
                aq_Vinv_LotattributeModel.HOLD_QTY = listOut.Sum(x => x.HOLD_QTY);
                mapQueryList.Add(aq_Vinv_LotattributeModel);
            }
            //统计lot没有引用的数量
            mapQueryList.AddRange(queryList.Where(x => string.IsNullOrEmpty(x.LOT_ATTR05)));
            //根据LOT_ATTR05排序
            if (string.IsNullOrEmpty(seachParameters.PageInfo.SortField))
            {
                // This changes the caller's PageInfo, so the extra sort key is still there after
                // the method returns.
                seachParameters.PageInfo.SortField = "LOT_ATTR05 DESC";
            }
            else
            {
                // An existing "SKU_ID ASC" becomes "SKU_ID ASC,LOT_ATTR05 DESC", so LOT_ATTR05
                // only breaks ties.
                seachParameters.PageInfo.SortField += ",LOT_ATTR05 DESC";
            }
            // The sort is applied after the merge because grouped rows and empty-lot rows were
            // appended in two separate passes.
            mapQueryList = mapQueryList.AsQueryable().Sort(seachParameters.PageInfo).ToList();
            return WmsAutoMapper.Mapper.Map<List<AQ_VInvKeyLotQueryDTO>>(mapQueryList);
        }
        #endregion

        /// <summary>
        /// 库存冻结
        /// </summary>
        /// <param name="invHoldList"></param>
        /// <returns></returns>
        public List<SyncResult> ExecuteHold(List<InvHoldEditDTO> invHoldList)
        {
            List<SyncResult> returnlist = new List<SyncResult>();
            try
            {
                // An empty list adds one failure entry, but SaveExecuteHold is still called and
                // adds no items of its own. A null list throws at Count and is reported by the
                // catch below.
                if (invHoldList.Count == 0)
                {
                    returnlist.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = "",
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000283")
                    });
                }
                returnlist.AddRange(SaveExecuteHold(invHoldList));
            }
            catch (Exception ex)
            {
                // Any exception that escapes SaveExecuteHold, including one from its check before
                // the loop, becomes a single failure entry with no hold id.
                returnlist.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = "",
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("InvInfoService_000531") + ":" + ex.Message
                });
            }
            return returnlist;
        }
        /// <summary>
        /// Saves each hold in its own transaction, so one failing item does not undo the others.
        /// obj must be a List&lt;InvHoldEditDTO&gt;; otherwise the cast yields null and the foreach
        /// throws.
        /// </summary>
        public List<SyncResult> SaveExecuteHold(object obj)
        {
            List<SyncResult> returnlist = new List<SyncResult>();
            List<InvHoldEditDTO> updateHoldList = obj as List<InvHoldEditDTO>;

            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            var cache = CacheManager.GetCache();
            var model = CommonHelper.GetWarehouseFromSession();


            // One timestamp in yyyyMMddHHmmss format is taken per call, so every hold in the batch
            // gets the same HOLD_IDENTITY.
            var curdatetime = DateTime.Now.ToString("yyyyMMddHHmmss");
            var container = UnityTool.GetUnityContainer();
            Inv.InvFunction invFun = container.Resolve<Inv.InvFunction>();
            var uow = container.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            //任务池有处理中的拣货任务，禁止冻结
            this.CheckWavePickTaskDoing(container);
            var whGid = CommonMethod.GetWhGid(container);
            foreach (InvHoldEditDTO invHoldInfo in updateHoldList)
            {
                // The unit of work and its DbContext are shared across iterations, and each item
                // opens a new transaction on that context.
                using var tran = uow.DataContext.Database.BeginTransaction();
                try
                {
                    invHoldInfo.HOLD_IDENTITY = curdatetime;
                    invFun.ExecuteInvHold(pubunity, uow, invHoldInfo, user.UserID);
                    // Unit-of-work changes are flushed first and the database transaction is
                    // committed second. The success entry and event log follow only when both
                    // succeed.
                    uow.Commit(true);
                    tran.Commit();

                    returnlist.Add(new SyncResult()
                    {
                        WH_ID = model != null ? model.WH_GID : string.Empty,
                        DATA_ID = invHoldInfo.HOLD_ID,
                        DATA_LINE_ID = "1",
                        IS_OK = "Y",
                        ERROR_MSG = ""
                    });

                    // WH_ID is set after the result is recorded, so only the logged JSON carries
                    // the warehouse gid.
                    invHoldInfo.WH_ID = whGid;
                    // The event log is written on a scoped task outside the item's transaction.
                    ScopedTask.Run(taskUnity =>
                    {
                        MessageTool.SaveEventLog("WMS", C.R("库存冻结新增"), JsonConvert.JsonSerializer(invHoldInfo), user, userssid);
                    });
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    // Detaching every tracked entity drops the failed item's pending changes from
                    // the shared context; otherwise the next item's Commit would save them as
                    // well.
                    foreach (var entry in uow.DataContext.ChangeTracker.Entries().ToList())
                    {
                        entry.State = EntityState.Detached;
                    }
                    returnlist.Add(new SyncResult()
                    {
                        WH_ID = model != null ? model.WH_GID : string.Empty,
                        DATA_ID = invHoldInfo.HOLD_ID,
                        DATA_LINE_ID = "1",
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            };
            return returnlist;
        }
        /// <summary>
        /// holdids is a comma-separated list with empty pieces dropped, and ids with no matching
        /// inv_hold row produce no result entry. Every loaded hold is released in full (UNHOLD_QTY
        /// = HOLD_QTY), and isUnHolds also blanks the reason fields.
        /// </summary>
        public List<SyncResult> ExecuteUnHoldByID(string holdids, bool isUnHolds = false)
        {
            List<SyncResult> returnlist = new List<SyncResult>();

            var container = UnityTool.GetUnityContainer();
            var invholdRep = container.Resolve<CrudRepository<inv_hold>>();
            Inv.InvFunction invFun = container.Resolve<Inv.InvFunction>();
            var uow = container.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
            List<string> listKey = holdids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            try
            {
                var invholdlist = WmsAutoMapper.Mapper.Map<List<inv_hold>, List<InvHoldEditDTO>>
                    (invholdRep.GetByQuery(q => listKey.Contains(q.HOLD_ID)));
                if (isUnHolds)
                {
                    invholdlist.ForEach(detail =>
                    {
                        detail.UNHOLD_QTY = detail.HOLD_QTY;
                        detail.HOLD_REASON_SC = "";
                        detail.HOLD_REASON_DESCR = "";
                    });
                }
                else
                {
                    invholdlist.ForEach(detail =>
                    {
                        detail.UNHOLD_QTY = detail.HOLD_QTY;
                    });
                }

                // Passing IsOms false makes SaveExecuteUnHold reject holds whose CREATE_MODE is
                // "FromOms", each as its own failure entry.
                returnlist.AddRange(SaveExecuteUnHold(invholdlist, IsOms: false));
                //发送消息
                CommonMethod.SendInvChangeMessage(invholdlist.Select(d => d.SKU_ID).Distinct().ToList(), "InvCancelHold", invholdlist.Select(d => (object)d).ToList());
            }
            catch (Exception ex)
            {
                returnlist.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = holdids,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("InvInfoService_000533") + ":" + ex.Message
                });
            }
            return returnlist;
        }

        /// <summary>
        /// Releases part of one hold. unHoldQty may equal or be below HOLD_QTY: with a hold of 10,
        /// both 10 and 4 pass, while 12 throws a BusinessException that the catch turns into a
        /// failure entry.
        /// </summary>
        public List<SyncResult> ExecutePartialUnHoldById(string holdId, decimal unHoldQty, string unHold_Reason_Descr, string unHold_Reason_SC, string Unhold_Reason_SCText)
        {
            List<SyncResult> returnlist = new List<SyncResult>();

            var container = UnityTool.GetUnityContainer();
            var holdRepo = container.Resolve<CrudRepository<inv_hold>>();

            try
            {

                var holdInfo = holdRepo.GetByID(holdId);
                var invholdlist = WmsAutoMapper.Mapper.Map<inv_hold, InvHoldEditDTO>(holdInfo);
                invholdlist.UNHOLD_QTY = unHoldQty;
                if (invholdlist.UNHOLD_QTY > invholdlist.HOLD_QTY)
                {
                    throw new BusinessException(string.Format(C.R("InvInfoService_000534"), CommonMethod.GetDecValue(invholdlist.HOLD_QTY), CommonMethod.GetDecValue(invholdlist.UNHOLD_QTY).ToString("N6")));
                }
                // HOLD_REASON_DESCR takes unHold_Reason_Descr, and HOLD_REASON_SC takes the text
                // argument Unhold_Reason_SCText.
                invholdlist.HOLD_REASON_DESCR = unHold_Reason_Descr;
                invholdlist.HOLD_REASON_SC = Unhold_Reason_SCText;
                returnlist.AddRange(SaveExecuteUnHold(new List<InvHoldEditDTO>() { invholdlist }, IsOms: false));
            }
            catch (Exception ex)
            {
                returnlist.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = holdId,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("InvInfoService_000533") + ":" + ex.Message
                });
            }
            return returnlist;
        }


        /// <summary>
        /// Releases each hold in its own transaction and returns one result per input item. IsOms
        /// defaults to true, so callers must pass false to refuse holds created from OMS.
        /// </summary>
        public List<SyncResult> SaveExecuteUnHold(object obj, bool IsOms = true)
        {
            List<SyncResult> returnlist = new List<SyncResult>();
            List<InvHoldEditDTO> updateHoldList = obj as List<InvHoldEditDTO>;
            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            var curdatetime = DateTime.Now.ToString("yyyyMMddHHmmss");
            var lotList = new List<string>();
            // pubunity is filled on first use and reused by later calls on this instance.
            if (pubunity == null)
            {
                pubunity = UnityTool.GetUnityContainer(); //获取Unity容器对象
            }

            foreach (InvHoldEditDTO invUnHoldInfo in updateHoldList)
            {

                Inv.InvFunction invFun = pubunity.Resolve<Inv.InvFunction>();
                var uow = pubunity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
                // Automatic change detection is switched off on this context and stays off after
                // the method returns.
                uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
                using var tran = uow.DataContext.Database.BeginTransaction();
                try
                {
                    // A HOLD_IDENTITY already present, such as one mapped from the stored hold, is
                    // kept; only empty ones get the batch timestamp.
                    if (string.IsNullOrEmpty(invUnHoldInfo.HOLD_IDENTITY))
                    {
                        invUnHoldInfo.HOLD_IDENTITY = curdatetime;
                    }
                    // The check sits inside the try, so a refused OMS hold becomes a failure entry
                    // and the loop moves on to the next item.
                    if (invUnHoldInfo.CREATE_MODE == "FromOms" && !IsOms)
                        throw new BusinessException(C.R("InvInfoService_000535"));
                    invFun.ExecuteInvUnHold(pubunity, uow, invUnHoldInfo, user.UserID, true);
                    uow.Commit(true);
                    tran.Commit();
                    // The unhold message is sent only after both commits succeed.
                    SendUnHoldMessage(invUnHoldInfo);

                    // Results here are keyed by LOT, not by HOLD_ID as in SaveExecuteHold.
                    returnlist.Add(new SyncResult()
                    {
                        WH_ID = invUnHoldInfo.WH_ID,
                        DATA_ID = invUnHoldInfo.LOT,
                        DATA_LINE_ID = "1",
                        IS_OK = "Y",
                        ERROR_MSG = ""
                    });
                    // Only lots of successful items are collected for the combined event log
                    // below.
                    lotList.Add(invUnHoldInfo.LOT);
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    // As in SaveExecuteHold, detaching all tracked entries keeps the failed item's
                    // changes out of later commits on the shared context.
                    foreach (var entry in uow.DataContext.ChangeTracker.Entries().ToList())
                    {
                        entry.State = EntityState.Detached;
                    }
                    returnlist.Add(new SyncResult()
                    {
                        WH_ID = invUnHoldInfo.WH_ID,
                        DATA_ID = invUnHoldInfo.LOT,
                        DATA_LINE_ID = "1",
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            };

            if (lotList.Any())
            {
                //发送消息
                var messageData = updateHoldList.First();
                // The first input DTO is reused as the log payload, and its LOT is replaced only
                // while the payload is serialized.
                // For example, lots A and B succeeding give "A,B".
                var firstLot = messageData.LOT;
                messageData.LOT = string.Join(",", lotList);
                var messageJson = JsonConvert.JsonSerializer(messageData);
                messageData.LOT = firstLot;
                // The JSON string is built before the task starts, so the background log sees the
                // joined lots even though LOT has already been restored.
                ScopedTask.Run(taskUnity =>
                {
                    MessageTool.SaveEventLog("WMS", C.R("伊利液奶库存解冻"), messageJson, user, userssid, null, null, null, null, CommonMethod.GetWh(taskUnity));
                });
            }

            return returnlist;
        }


        /// <summary>
        /// Holds stock for a first count only when there are detail lines, the rule's IS_INV_HOLD
        /// is "Y" and the first-count SQL is set. Rule details flagged IS_FST_COUNT_TRACKING are
        /// passed to HoldInvs as tracking columns.
        /// </summary>
        private void HoldFirInvs(DbContext context, InvHoldService invHoldService, inv_count_rule invCountRuleModel, List<inv_count_rule_detail> ruleDetailList, List<inv_count_detail> invCountDetails)
        {
            if (invCountDetails.Count > 0 && invCountRuleModel.IS_INV_HOLD == "Y" && !string.IsNullOrEmpty(this.inventroyByInvcountSql))
            {
                var trackingColumns = this.GetRecordFields(ruleDetailList.Where(q => q.IS_FST_COUNT_TRACKING == "Y"));
                // The raw SQL in inventroyByInvcountSql supplies the stock rows handed to
                // HoldInvs.
                var inventrorysPrev = context.Database.SqlQuery<InventoryDTO>(this.inventroyByInvcountSql).ToList();
                this.HoldInvs(context, invHoldService, trackingColumns, invCountDetails, inventrorysPrev);
            }
        }

       
            /// <summary>
            /// Re-holds stock for a recount only when UNHOLD_TIME equals the Recounted status
            /// rendered as text and the recount SQL list is set. Rule details flagged
            /// IS_REC_COUNT_TRACKING serve as tracking columns.
            /// </summary>
            private void HoldSecInvs(DbContext context, InvHoldService invHoldService, inv_count_rule invCountRuleModel, List<inv_count_rule_detail> ruleDetailList, List<inv_count_detail> invCountDetails)
        {
            if (invCountDetails.Count > 0 && invCountRuleModel.IS_INV_HOLD == "Y" && invCountRuleModel.UNHOLD_TIME == InvCountStatus.Recounted.ToString() && this.secInventroyByInvcountSql != null)
            {
                var trackingColumns = this.GetRecordFields(ruleDetailList.Where(q => q.IS_REC_COUNT_TRACKING == "Y"));
                var inventrorysPrev = new List<InventoryDTO>();

                // First() is safe because Count > 0 was checked above. The existing holds of the
                // first line's count are released before any new holds are placed.
                this.UnHolodInvs(invHoldService, invCountDetails.First().INVCOUNT_ID);
                // Results of every recount SQL are concatenated into one list, which feeds a
                // single HoldInvs call.
                foreach (var invSql in this.secInventroyByInvcountSql)
                {
                    inventrorysPrev.AddRange(context.Database.SqlQuery<InventoryDTO>(invSql).ToList());
                }
                this.HoldInvs(context, invHoldService, trackingColumns, invCountDetails, inventrorysPrev);
            }
        }

    /// <summary>
    /// 盘点单流转时解冻盘点冻结的库存
    /// </summary>
    /// <param name="step"></param>
    /// <param name="invHoldService"></param>
    /// <param name="invCount"></param>
    /// <param name="detailLines"></param>

        private void UnHolodWhenTransferConfirm(int step, InvHoldService invHoldService, inv_count invCount, List<decimal> detailLines=null)
        {
            // Any status other than Editted, Closed or Confirmed leaves the holds untouched.
            if (!step.IsIn(InvCountStatus.Editted, InvCountStatus.Closed, InvCountStatus.Confirmed))
            {
                return;
            }
            switch (step)
            {
                case InvCountStatus.Editted:
                case InvCountStatus.Confirmed:
                    // On Confirmed, nothing is released if an inv_adj with reason "Count" already
                    // references this count as its EXTERNAL_MOVE_ID.
                    if (step == InvCountStatus.Confirmed)
                    {
                        var hasInvAdj = _repo.Get<inv_adj>(p => p.ADJ_REASON_SC == "Count" && p.EXTERNAL_MOVE_ID == invCount.INVCOUNT_ID, false);
                        if (hasInvAdj != null)
                        {
                            return;
                        }
                    }
                    // detailLines is converted to nullable ids; a null list stays null and is
                    // passed on as null.
                    List<decimal?> details = null;
                    if (detailLines != null)
                    {
                        details = detailLines.Select(n => new decimal?(n)).ToList();
                    }
                   
                    this.UnHolodInvs(invHoldService, invCount.INVCOUNT_ID, details);
                    break;
                case InvCountStatus.Closed:
                    // Closed releases only lines with a nonzero difference, and UnHolodInvs is not
                    // called when no line qualifies.
                    var diffLines = this.FilterDiffLineIds(invCount, detailLines);
                    if (diffLines != null && diffLines.Any())
                    {
                        this.UnHolodInvs(invHoldService, invCount.INVCOUNT_ID, diffLines);
                    }
                    break;

            }
        }

        /// <summary>The line ids of the count (only those given, when given) whose counted quantity differs from the stock (DIFF_QTY not 0).</summary>
        private List<decimal?> FilterDiffLineIds(inv_count invCount, List<decimal> detailLines)
        {
            return _repo.GetByQuery<inv_count_detail>(d => d.INVCOUNT_ID == invCount.INVCOUNT_ID && (detailLines == null || detailLines.Contains(d.LINE_ID))
                && d.DIFF_QTY.HasValue && d.DIFF_QTY != 0).Select(d => (decimal?)d.LINE_ID).Distinct().ToList();
        }
    }
}
