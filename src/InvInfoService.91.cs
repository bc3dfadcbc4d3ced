/*
 * Handles the write side of inventory adjustments and inventory counts. Adjustment lines are
 * deleted, reviewed, un-reviewed and confirmed. Each confirmation runs in its own database
 * transaction. Afterwards the header status is worked out from how many lines are still New versus
 * Confirmed, and it is stamped onto the header and its Confirmed status row. Count creation can
 * copy settings from a count rule first. SaveInvCount then inserts or updates the count, rebuilds
 * its status rows and constraint details, and commits through whichever unit of work
 * EnableNewUnitWork selects. Event logs go through ScopedTask.Run, with the user and session id
 * read beforehand and captured by the lambda.
 */
using SCM.Contract.Common;
using AutoMapper;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ConfigurationEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Model.Common;
using SCM.WMS7.DTO.Inv;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.IService;
using Quantum.Framework.Core.StandardLib.BaseTool;
using System.Reflection;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.OperationLog;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.Cache;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 库存信息服务
    /// </summary>
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        #region 私有方法
        /// <summary>
        /// 计算库存调整明细状态
        /// </summary>
        /// <param name="adjId"></param>
        /// <returns></returns>
        private int GetInvAdjDetailStatus(string adjId) {
            // Reads every detail line of the adjustment through a freshly resolved repository, so
            // lines saved by ExecuteAdjConfirm's own unit of work are seen here.
            var adjDetailList = UnityTool.GetUnityContainer().Resolve<CrudRepository<inv_adj_detail>>().GetByQuery(q => q.ADJ_ID == adjId);

            // No line left in New means Confirmed. This includes an adjustment with no lines at
            // all, which also returns Confirmed.
            if (adjDetailList.FindAll(q => q.ADJ_STATUS_SC == InvAdjStatus.New).Count == 0)
            {
                return InvAdjStatus.Confirmed;
            }

            // Some lines are New. If at least one is also Confirmed, the result is PartConfirmed.
            // For example, three lines with states New, Confirmed, Confirmed give PartConfirmed,
            // while three New lines fall through to New.
            if (adjDetailList.FindAll(q => q.ADJ_STATUS_SC == InvAdjStatus.New).Count > 0)
            {
                if (adjDetailList.FindAll(q => q.ADJ_STATUS_SC == InvAdjStatus.Confirmed).Count > 0)
                {
                    return InvAdjStatus.PartConfirmed;
                }
            }

            // Reached when lines are New and none is Confirmed. Lines in any other status count
            // toward neither test.
            return InvAdjStatus.New;
        }
        #endregion

        #region 删除

        /// <summary>
        /// 删除库存调整单明细
        /// </summary>
        public void DeleteInvAdjDetail(string adjId, string lineIds)
        {
            var rep = pubunity.Resolve<CrudRepositoryBase>();

            var invAdjService = pubunity.Resolve<Inv.InvAdjService>();

            // A missing adjustment or one already reviewed (IS_REVIEWED "Y") stops the whole call
            // before any line is touched.
            var adjModel = _inv_adjRepository.GetByID(adjId);
            if (adjModel == null)
            {
                throw new Exception(C.R("InvInfoService_000429"));
            }

            if (adjModel.IS_REVIEWED == "Y")
            {
                throw new Exception(C.R("InvInfoService_000446"));
            }

            var lineIdList = lineIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var result = new List<SyncResult>();

            foreach (var lineId in lineIdList)
            {
                // Ids that match no line are skipped silently, with no entry in result.
                var adjdetailModel = _inv_adj_detailRepository.GetByID(adjId, int.Parse(lineId));
                if (adjdetailModel != null)
                {
                    // Only lines still in New may be deleted. Any other line gets a failure entry
                    // in result and the loop moves on, so the remaining lines are still processed.
                    if (adjdetailModel.ADJ_STATUS_SC != InvAdjStatus.New)
                    {
                        result.Add(new SyncResult
                        {
                            IS_OK = TableYN.No,
                            ERROR_MSG = string.Format("{0};", C.R("InboundInfoService_000028"))
                        });
                        continue;
                    }

                    // Both header totals are run through GetDecReduce with this line's DIFF_QTY
                    // while the line still exists, because its values are gone once it is deleted.
                    adjModel.TOTAL_ADJ_QTY = CommonMethod.GetDecReduce(adjModel.TOTAL_ADJ_QTY, adjdetailModel.DIFF_QTY);
                    adjModel.VARIANCE_SUM = CommonMethod.GetDecReduce(adjModel.VARIANCE_SUM, adjdetailModel.DIFF_QTY);

                    // The service is configured before UnHoldInvs runs. The detail filter narrows
                    // that call to this one LINE_ID instead of every line of the adjustment.
                    invAdjService.SetIsNotException(true);
                    invAdjService.SetDetailFilter(p => p.LINE_ID == adjdetailModel.LINE_ID);

                    invAdjService.UnHoldInvs(adjId);

                    // The delete uses the parsed numeric line id, the same key that GetByID used
                    // above.
                    _inv_adj_detailRepository.Delete(adjId, int.Parse(lineId));
                }
            }
            operationLog.Log(
                new OperationInfo
                {
                    BussnessId = adjId,
                    BussnessLineIds = lineIds,
                    Operation = Operation.DeleteDetail,
                    OperationModule = OperationModule.ADJUSTMENT,
                    Status = OperationStatus.Success
                });

            // The first commit saves the deletes and header totals. TOTAL_SKU_CLASS_COUNT is then
            // computed afterwards, so GetTOTAL_SKU_CLASS_COUNT runs once the deleted lines are
            // already saved away, and a second commit stores the count.
            this._punitOfWork.Commit();

            adjModel.TOTAL_SKU_CLASS_COUNT = GetTOTAL_SKU_CLASS_COUNT(adjId);

            this._punitOfWork.Commit();

            // Failures are raised only after both commits, so lines that could be deleted stay
            // deleted. The BusinessException carries only the first failure's message.
            if (result.Count > 0)
            {
                throw new BusinessException(result.FirstOrDefault().ERROR_MSG);
            }
        }
        #endregion


        /// <summary>
        /// 删除库存调整单: each key's adjustment (still New and not reviewed) with its lines, the holds of
        /// its lines released first as the line delete does
        /// </summary>
        public void DeleteInvAdj(List<object[]> keyValues)
        {
            var rep = pubunity.Resolve<CrudRepositoryBase>();
            var invAdjService = pubunity.Resolve<Inv.InvAdjService>();
            foreach (var keyValue in keyValues)
            {
                // The first element of each key array is taken as the adjustment id.
                var adjId = Convert.ToString(keyValue[0]);
                var adjModel = _inv_adjRepository.GetByID(adjId);
                if (adjModel == null)
                {
                    throw new Exception(C.R("InvInfoService_000429"));
                }
                if (adjModel.IS_REVIEWED == "Y")
                {
                    throw new Exception(C.R("InvInfoService_000446"));
                }
                // Unlike the line delete, a non-New header is a hard error. Because Commit runs
                // once after the loop, an exception on any key means this call never reaches
                // Commit.
                if (adjModel.ADJ_STATUS_SC != InvAdjStatus.New)
                {
                    throw new BusinessException(C.R("InboundInfoService_000028"));
                }
                // UnHoldInvs runs with no detail filter set here, before the detail and status
                // rows of the adjustment are removed and then the header itself.
                invAdjService.SetIsNotException(true);
                invAdjService.UnHoldInvs(adjId);
                rep.Delete<inv_adj_detail>(d => d.ADJ_ID == adjId);
                rep.Delete<inv_adj_status>(d => d.ORDER_ID == adjId);
                _inv_adjRepository.Delete(adjModel);
                operationLog.Log(new OperationInfo
                {
                    BussnessId = adjId,
                    Operation = Operation.Delete,
                    OperationModule = OperationModule.ADJUSTMENT,
                    Status = OperationStatus.Success
                });
            }
            // One commit covers every key in the batch together with its operation log entries.
            this._punitOfWork.Commit();
        }
        #region 库存调整审核
        /// <summary>
        /// 库存调整审核
        /// </summary>
        /// <param name="adjId"></param>
        public void AdjExamine(string adjId)
        {
            //审核前检查
            AdjExaminePreCheck(adjId);

            // The login user is read once and reused for REVIEWED_BY and for the event log written
            // later in the background task.
            var user = UserContext.GetLoginUser();

            //获取库存调整单数据
            var model = _inv_adjRepository.GetByID(adjId);
            // Reviewing sets IS_REVIEWED to "Y", records who reviewed it and when, and then
            // refreshes the audit fields through AutoFillModelData.
            model.IS_REVIEWED = "Y";
            model.REVIEWED_BY = user.UserID;
            model.REVIEWED_DATE = DateTime.Now;
            this.AutoFillModelData(model, true);

            //记录日志
            operationLog.Log(new OperationInfo
            {
                BussnessId = adjId,
                Operation = Operation.Examine,
                OperationModule = OperationModule.ADJUSTMENT,
                Status = OperationStatus.Success
            });

            // The review and its operation log are committed before the event log is queued, so
            // the event describes saved data.
            this._punitOfWork.Commit();


            // The saved header is mapped into a new InvAdjEditDTO, which is serialized into the
            // event log.
            var eidtDto = WmsAutoMapper.Mapper.Map<inv_adj, InvAdjEditDTO>(model, new InvAdjEditDTO());

            // The session id is read here on the calling thread and captured by the lambda
            // together with user, rather than being read inside the scoped task.
            var userssid = UserContext.GetUserSessionID();

            ScopedTask.Run(taskUnity =>
            {
                MessageTool.SaveEventLog("WMS",
                                                    C.R("调整审核完成"),
                                                    JsonConvert.JsonSerializer(eidtDto),
                                                    user,
                                                    userssid);
            });


        }

        /// <summary>
        /// Only writes a begin-event log holding the warehouse GID and the adjustment id. It
        /// performs no checks that could stop the review.
        /// </summary>
        private void AdjExaminePreCheck(string adjId)
        {
            MessageTool.SaveBeginEventLog("WMS",
                                   "库存调整审核",
                                   JsonConvert.JsonSerializer(new
                                   {
                                       WhId = pubunity.Resolve<RoleManage.DTO.WHConfigQueryDTO>().WH_GID,
                                       BusinessId = adjId
                                   }),
                                   UserContext.GetLoginUser(),
                                   UserContext.GetUserSessionID());
        }

        #endregion


        #region 撤销库存调整审核
        /// <summary>
        /// 撤销库存调整审核
        /// </summary>
        /// <param name="adjId"></param>
        public void AdjExamineCancel(string adjId)
        {
            //获取库存调整单数据
            var model = _inv_adjRepository.GetByID(adjId);
            // Only a header still in New can be un-reviewed. Once lines have been confirmed, the
            // review cannot be withdrawn.
            if (model.ADJ_STATUS_SC != InvAdjStatus.New)
            {
                throw new Exception(C.R("InvInfoService_000448"));
            }

            // The header must currently be reviewed ("Y") for the cancel to make sense.
            if (model.IS_REVIEWED != "Y")
            {
                throw new Exception(C.R("InvInfoService_000449"));
            }

            // Un-reviewing sets REVIEWED_BY to an empty string and REVIEWED_DATE to null, rather
            // than leaving the old reviewer in place.
            model.IS_REVIEWED = "N";
            model.REVIEWED_BY = "";
            model.REVIEWED_DATE = null;
            this.AutoFillModelData(model, true);

            //记录日志
            operationLog.Log(new OperationInfo
            {
                BussnessId = adjId,
                Operation = Operation.CancelExamine,
                OperationModule = OperationModule.ADJUSTMENT,
                Status = OperationStatus.Success
            });

            this._punitOfWork.Commit();
        }

        #endregion

        /// <summary>
        /// Confirms the listed lines of an adjustment one by one and returns a success or failure
        /// entry for each line. It then moves the header to Confirmed or PartConfirmed when that
        /// applies, and sends the confirm message if at least one line succeeded.
        /// </summary>
        public List<SyncResult> ConfirmInvAdjDetail(string adjId, string lineIds)
        {
            List<SyncResult> resultList = new List<SyncResult>();
            var adjModel = _inv_adjRepository.GetByID(adjId);
            // Same comma parsing as the delete, but each id is parsed as a decimal inside the try,
            // so a bad id becomes a failure entry instead of aborting the batch.
            var lineIdList = lineIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            foreach (var lineid in lineIdList)
            {
                // Each line runs in its own transaction inside ExecuteAdjConfirm. A failing line
                // is recorded with its exception message and does not undo lines confirmed earlier
                // in the loop.
                try
                {
                    this.ExecuteAdjConfirm(adjId, decimal.Parse(lineid));
                    resultList.Add(new SyncResult
                    {
                        DATA_ID = adjId,
                        DATA_LINE_ID = lineid,
                        IS_OK = TableYN.Yes,
                        ERROR_MSG = "",
                    });
                }
                catch (Exception ex)
                {
                    resultList.Add(new SyncResult
                    {
                        DATA_ID = adjId,
                        DATA_LINE_ID = lineid,
                        IS_OK = TableYN.No,
                        ERROR_MSG = ex.Message.ToString()
                    });
                }
            }

            // The status is taken from the detail lines after all confirmations. If it is still
            // New, the header and status row are left untouched and nothing is committed here.
            var status = GetInvAdjDetailStatus(adjId);
            if (status != InvAdjStatus.New)
            {
                adjModel.ADJ_STATUS_SC = status;
                adjModel.ADJ_CONFIRM_BY = UserContext.GetLoginUser().UserID;
                adjModel.ADJ_CONFIRM_DATE = DateTime.Now;

                this.AutoFillModelData(adjModel, true);
                _inv_adjRepository.Update(adjModel);


                // Expects the adjustment to already have an inv_adj_status row with STATUS
                // Confirmed. When there is none, indexing [0] throws.
                var adj_detail_status = _inv_adj_statusRepository.GetByQuery(q => q.ORDER_ID == adjId
                                                                        && q.STATUS == InvAdjStatus.Confirmed)
                                                             .ToList()[0];
                // A partial confirm restarts the execution window: the begin time is set to now
                // and the end time is cleared.
                if (status == InvAdjStatus.PartConfirmed)
                {
                    adj_detail_status.EXECUTE_B_DATE = DateTime.Now;
                    adj_detail_status.EXECUTE_E_DATE = null;
                }

                // A full confirm sets the end time to now. It keeps an earlier begin time, or uses
                // the end time as the begin time when none was set. For example, a partial confirm
                // at 09:00 followed by a full confirm at 10:00 leaves begin 09:00 and end 10:00,
                // while a single full confirm at 10:00 gives 10:00 for both.
                if (status == InvAdjStatus.Confirmed)
                {
                    adj_detail_status.EXECUTE_E_DATE = DateTime.Now;
                    adj_detail_status.EXECUTE_B_DATE = adj_detail_status.EXECUTE_B_DATE == null
                                                        ? adj_detail_status.EXECUTE_E_DATE
                                                        : adj_detail_status.EXECUTE_B_DATE;
                }

                this.AutoFillModelData(adj_detail_status, true);
                _inv_adj_statusRepository.Update(adj_detail_status);

                operationLog.UdfLog(
                new UdfOperationInfo
                {
                    BussnessId = adjId,
                    OperationLog = "#确认##更新##流程##状态#",
                    OperationModule = OperationModule.ADJUSTMENT,
                    Status = OperationStatus.Success
                });

                // Commits the header and status-row updates and the custom operation log through
                // the service's own unit of work, separate from the per-line transactions.
                this._punitOfWork.Commit();
            }

            // The confirm message is sent only when at least one line succeeded, using the header
            // loaded before the loop.
            if (resultList.Any(x => x.IS_OK == "Y"))
            {
                SendInvAdjConfirmMessage(adjModel);
            }

            return resultList;
        }

        /// <summary>
        /// Confirms a single adjustment line. It validates quantities, checks for running wave pick
        /// tasks and for holds, and checks the SKU's lifecycle against the owner's setting. Then,
        /// inside a database transaction on a separately resolved unit of work, it applies the
        /// inventory change, marks the line Confirmed, adds to the header's confirmed total, writes
        /// the inventory transaction and an operation log, and commits.
        /// </summary>
        private void ExecuteAdjConfirm(string adjId, decimal line_id)
        {
            var unityContainer = UnityTool.GetUnityContainer();

            var invFunction = unityContainer.Resolve<Inv.InvFunction>();
            var rep1 = unityContainer.Resolve<CrudRepository<inv_adj_detail>>();
            var skurep = unityContainer.Resolve<CrudRepository<sku>>();

            var invUnitOfWork = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();

            var invCommonservice = unityContainer.Resolve<Common.InvTransRecord>();

            var rep = unityContainer.Resolve<CrudRepositoryBase>();

            // Automatic change detection is switched off on this context. Entities are saved here
            // through the explicit Update calls below.
            invUnitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            var lUserInfo = UserContext.GetLoginUser();
            var detailModel = rep1.GetByID(adjId, line_id);
            // A negative difference may not exceed the quantity on hand, and ADJ_QTY may not be
            // negative. For example, INV_QTY 5 with DIFF_QTY -7 throws because 7 is greater than
            // 5, while DIFF_QTY -5 passes.
            if ((detailModel.DIFF_QTY < 0 && Math.Abs(detailModel.DIFF_QTY) > detailModel.INV_QTY) ||
                detailModel.ADJ_QTY < 0)
            {
                throw new Exception(C.R("InvInfoService_000452"));
            }

            // Both checks run before the transaction starts. They throw to stop the confirm.
            CheckWavePickTaskDoing(unityContainer);
            CheckHasHold(adjId, line_id);


            var sku = skurep.GetByID(detailModel.SKU_OWNER_ID, detailModel.SKU_ID);
            // The lifecycle check applies only to a known SKU that has a non-blank LIEF_CYCLE.
            if (sku != null && !string.IsNullOrWhiteSpace(sku.LIEF_CYCLE))
            {
                var lief_cycle_msg = string.Empty;
                // Setting SYS-10109 is looked up for the line's SKU owner. Its VALUE is a comma
                // list of lifecycle entries that block confirmation.
                var invunity_lief_cycle = Common.CacheMethod.GetSetting("SYS-10109", detailModel.SKU_OWNER_ID, unityContainer);

                if (invunity_lief_cycle != null && !string.IsNullOrWhiteSpace(invunity_lief_cycle.VALUE))
                {
                    // LifeCycleType maps lifecycle codes to display values. Each entry in the
                    // setting is compared both as a code and as a display value.
                    var lccodedic = ((IConvertValue)ConvertValueRegister.ResolveConvertValue<SCM.Contract.ConvertValue.Configration.IPrivateSysCodeConvert>()).GetConvertDictionary("LifeCycleType");
                    var lief_cycle_setting_list = invunity_lief_cycle.VALUE.Split(',');

                    foreach (var lcsettingArry in lief_cycle_setting_list)
                    {
                        // An entry that is a dictionary key equal to the SKU's code adds a message
                        // naming the SKU and the code's display value.
                        if (lccodedic.ContainsKey(lcsettingArry) && lcsettingArry == sku.LIEF_CYCLE)
                        {
                            var LIEF_CYCLE = lccodedic.ContainsKey(sku.LIEF_CYCLE) ? lccodedic[sku.LIEF_CYCLE] : sku.LIEF_CYCLE;
                            lief_cycle_msg += string.Format(C.R("InvInfoService_000453"), detailModel.SKU_ID, LIEF_CYCLE);
                        }
                        // An entry that is a dictionary value adds a message when the first key
                        // carrying that value equals the SKU's code. If the code X maps to T, both
                        // "X" and "T" block the SKU, and a setting of "X,T" appends the message
                        // twice.
                        if (lccodedic.ContainsValue(lcsettingArry))
                        {
                            var tempexpkey = lccodedic.FirstOrDefault(x => x.Value == lcsettingArry).Key;
                            if (tempexpkey == sku.LIEF_CYCLE)
                            {
                                lief_cycle_msg += string.Format(C.R("InvInfoService_000453"), detailModel.SKU_ID, lcsettingArry);
                            }
                        }
                    }
                }
                if (!string.IsNullOrEmpty(lief_cycle_msg))
                {
                    throw new Exception(lief_cycle_msg);
                }
            }
            // Everything from here to the commit runs in one database transaction on
            // invUnitOfWork's context, so a failure rolls back the stock change together with the
            // line and header updates.
            var tran = invUnitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                // The header is fetched and reloaded inside the transaction before
                // TOTAL_CONFIRM_QTY is added to, so the addition starts from its current stored
                // value.
                var adjmodel = rep.Get<inv_adj>(p => p.ADJ_ID == adjId);
                rep.Reload<inv_adj>(adjmodel);

                //实际库存处理 -
                invCommonservice.ExecuteSpInventory(invUnitOfWork,
                                        detailModel,
                                        nameof(inv_adj_detail),
                                        TableYN.Yes,
                                        InvOperationType.Adj,
                                        CommonMethod.GetDecValue(detailModel.DIFF_QTY));


                //调整明细变更为已确认状态
                detailModel.ROW_VERSION = Guid.NewGuid().ToString();
                // The line records who confirmed it and when, and its confirmed quantity is set
                // equal to ADJ_QTY, after ROW_VERSION has been given a new GUID.
                detailModel.ADJ_CONFIRM_BY = lUserInfo.UserID;
                detailModel.ADJ_CONFIRM_DATE = DateTime.Now;
                detailModel.ADJ_STATUS_SC = InvAdjStatus.Confirmed;
                detailModel.ADJ_CONFIRM_QTY = detailModel.ADJ_QTY;
                rep1.Update(detailModel);

                //更新调整单确认数量
                adjmodel.TOTAL_CONFIRM_QTY = CommonMethod.GetDecPlus(adjmodel.TOTAL_CONFIRM_QTY, detailModel.ADJ_QTY);
                // TOTAL_CONFIRM_QTY has been increased with GetDecPlus by this line's ADJ_QTY.
                // Confirming lines of 4 and 6 one after the other therefore raises it by 10 in
                // total.
                rep.Update<inv_adj>(adjmodel);

                //记录库存调整交易记录
                invCommonservice.SaveAdjInvTrans(unityContainer, invUnitOfWork, detailModel, 0m);


                // The operation log processor is resolved from the same container, so its entry
                // belongs to this confirm's unit of work.
                unityContainer.Resolve<OperationLog.IOperationLogProcessor>().Log(
                new OperationInfo
                {
                    BussnessId = adjId,
                    Operation = Operation.Confirm,
                    OperationModule = OperationModule.ADJUSTMENT,
                    Status = OperationStatus.Success
                });

                // The unit of work is saved first and then the transaction is committed. Both must
                // succeed for the line to count as confirmed.
                invUnitOfWork.Commit(true);
                tran.Commit();
            }
            catch (Exception ex)
            {
                // On failure, tracked changes are reset and the transaction rolled back. Only the
                // message is carried on in a new Exception, and ConfirmInvAdjDetail stores that
                // message for the line.
                invUnitOfWork.Reset();
                tran.Rollback();
                throw new Exception(ex.Message);
            }
            finally
            {
                tran.Dispose();
            }
        }


        /// <summary>
        /// Blocks confirming a line of an adjustment that came from an inventory count while a
        /// matching hold from that count is still active.
        /// </summary>
        private void CheckHasHold(string adjId, decimal lineId)
        {
            var adj = this._repo.GetByID<inv_adj>(adjId);
            if (adj == null) { return; }

            // Adjustments without INV_COUNT_ID are not tied to a count and skip the check. A
            // missing header or line also returns without error.
            if (string.IsNullOrWhiteSpace(adj.INV_COUNT_ID)) { return; }

            var adjDetail = this._repo.GetByID<inv_adj_detail>(adjId, lineId);
            if (adjDetail == null) { return; }

            // Holds count as active in status Hold or PartRelease, compared by the enum ordinals
            // stored in HOLD_STATUS_SC.
            var statuss = new List<int>() { EnumExtensions.Ordinal(InvHoldStatus.Hold), EnumExtensions.Ordinal(InvHoldStatus.PartRelease) };

            // The filter starts with holds whose external order is the count id, and then adds the
            // owner and SKU of the line.
            var hlBuilder = new DefaultLambdaExpression<inv_hold>(n => n.EXTERNAL_ORDER_ID == adj.INV_COUNT_ID && statuss.Contains(n.HOLD_STATUS_SC));

            hlBuilder.Append(nameof(inv_hold.OWNER_ID), adjDetail.OWNER_ID);
            hlBuilder.Append(nameof(inv_hold.SKU_ID), adjDetail.SKU_ID);

            // LOT, LOC, LPN_ID and CASE_ID are appended only when the line has a value, so a blank
            // dimension does not narrow the search. A line without a LOT therefore matches holds
            // of any lot.
            if (!string.IsNullOrWhiteSpace(adjDetail.LOT))
            {
                hlBuilder.Append(nameof(inv_hold.LOT), adjDetail.LOT);
            }

            if (!string.IsNullOrWhiteSpace(adjDetail.LOC))
            {
                hlBuilder.Append(nameof(inv_hold.LOC), adjDetail.LOC);
            }

            if (!string.IsNullOrWhiteSpace(adjDetail.LPN_ID))
            {
                hlBuilder.Append(nameof(inv_hold.LPN_ID), adjDetail.LPN_ID);
            }

            if (!string.IsNullOrWhiteSpace(adjDetail.CASE_ID))
            {
                hlBuilder.Append(nameof(inv_hold.CASE_ID), adjDetail.CASE_ID);
            }

            // Any single matching hold is enough to throw.
            var holds = this._repo.GetQueryableByQuery(hlBuilder.GetExpression()).Any();

            if (holds)
            {
                throw new BusinessException(C.R("InvAdjInvCountService_00001"));
            }
        }

        #region 库存盘点单相关

        /// <summary>
        /// 创建盘点单（使用盘点规则设置）
        /// </summary>
        /// <param name="invCountDTO">盘点单编辑DTO</param>
        /// <param name="constraintList">盘点商品约束条件编辑表示层DTO集合</param>
        /// <param name="isUsingAllRule">是否全部使用了盘点相关规则</param>
        /// <returns>盘点单ID</returns>
        public string CreateInvCount(InvCountEditDTO invCountDTO, List<InvCountConstraintDetailEditDTO> constraintList, bool isUsingAllRule)
        {
            // Clearing the id forces SaveInvCount to take its create branch, even when the caller
            // passed an id.
            invCountDTO.INVCOUNT_ID = null;
            // Unset flags default to No before any rule values are applied.
            invCountDTO.IS_GEN_INBOUND = invCountDTO.IS_GEN_INBOUND ?? TableYN.No;
            invCountDTO.IS_GEN_OUTBOUND = invCountDTO.IS_GEN_OUTBOUND ?? TableYN.No;
            invCountDTO.IS_REC_COUNT = invCountDTO.IS_REC_COUNT ?? TableYN.No;
            invCountDTO.IS_OTHER_SKU = invCountDTO.IS_OTHER_SKU ?? TableYN.No;
            invCountDTO.IS_BILLING = invCountDTO.IS_BILLING ?? TableYN.No;


            #region 使用规则处理
            // The rule is always required, even when isUsingAllRule is false. A blank id or a
            // missing rule throws.
            this.CheckHasRule(invCountDTO.INVCOUNT_RULE_ID);

            if (isUsingAllRule)
            {
                var rule = pubunity.Resolve<CrudRepository<inv_count_rule>>().GetByID(invCountDTO.INVCOUNT_RULE_ID);

                // Collects the names of the DTO properties whose DTOEditAttribute GroupName is
                // "盘点规则设置". These names are passed to Extend together with the rule.
                var ruleNamesLamdbda = typeof(InvCountEditDTO).GetProperties().Where(n => n.GetCustomAttributes(typeof(DTOEditAttribute), false).Any(a => ((DTOEditAttribute)a).GroupName == "盘点规则设置")).Select(n => n.Name);

                invCountDTO.Extend(rule, string.Empty, true, null, ruleNamesLamdbda.ToArray());

                // The mode is copied explicitly. On the rule it is named INV_COUNT_MODE_SC and on
                // the DTO INVCOUNT_MODE_SC.
                invCountDTO.INVCOUNT_MODE_SC = rule.INV_COUNT_MODE_SC;
            }
            #endregion

            return this.SaveInvCount(invCountDTO, constraintList);
        }

        /// <summary>
        /// Throws a BusinessException when the rule id is empty, or when no inv_count_rule has that
        /// id, in which case the id is included in the message.
        /// </summary>
        private void CheckHasRule(string invcountRuleId)
        {
            if (string.IsNullOrEmpty(invcountRuleId))
            {
                throw new BusinessException(C.R("InvAdjInvCountService_00002"));
            }

            var rule = pubunity.Resolve<CrudRepository<inv_count_rule>>().GetByID(invcountRuleId);

            if (rule == null)
            {
                throw new BusinessException(string.Format(C.R("InvAdjInvCountService_00003"), invcountRuleId));
            }
        }

        /// <summary>
        /// 创建盘点单
        /// </summary>
        /// <param name="invCount">盘点单数据实体</param>
        public void CreateInvCount(inv_count invCount)
        {
            // EnableNewUnitWork decides whether the insert goes through UnitOfWorkWrap or the
            // older _repo. SaveInvCount later commits through the matching one.
            var unitwork = pubunity.Resolve<Common.EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext>>();

            if (EnableNewUnitWork)
                unitwork.Insert(invCount);
            else
                _repo.Insert(invCount);
        }

        /// <summary>
        /// 修改盘点单
        /// </summary>
        /// <param name="invCount">盘点单数据实体</param>
        public void UpdateInvCount(inv_count invCount)
        {
            // Same choice between UnitOfWorkWrap and _repo as in CreateInvCount, here for the
            // update.
            var unitwork = pubunity.Resolve<Common.EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext>>();

            if (EnableNewUnitWork)
                unitwork.Update(invCount);
            else
                _repo.Update(invCount);
        }
        #endregion

                /// <summary>
        /// 生成并保存库存盘点单
        /// </summary>
        public string SaveInvCount(InvCountEditDTO invCountDTO, List<InvCountConstraintDetailEditDTO> constraintList)
        {
            var user = UserContext.GetLoginUser();
            CacheManager cacheMgr = CacheManager.GetCache();
            SCM.RoleManage.DTO.WHConfigQueryDTO whModel = CommonMethod.GetWh(pubunity); ;
            //当前登录仓库
            var wh = CommonHelper.GetWarehouseFromSession();
            
            var userssid = UserContext.GetUserSessionID();
            UnitOfWorkWrap<scmwmsContext> unitWrap = pubunity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            
            // A non-empty INVCOUNT_ID means the count is edited in place. Otherwise a new count is
            // created with a fresh id.
            if (!String.IsNullOrEmpty(invCountDTO.INVCOUNT_ID))
            {
                //修改

                var model = _inv_countRepository.GetByID(invCountDTO.INVCOUNT_ID);
                // For DynamicCount, the stored dynamic start and end dates are copied onto the DTO
                // first, so that the mapping below keeps them instead of overwriting them with the
                // incoming values.
                if (model.INVCOUNT_TYPE_SC == "DynamicCount"){
                    invCountDTO.DYNAMIC_START_DATE = model.DYNAMIC_START_DATE;
                    invCountDTO.DYNAMIC_END_DATE = model.DYNAMIC_END_DATE;
                }
                // The DTO is mapped onto the loaded entity, and UPDATED_BY and UPDATED_DATE are
                // then set to the current user and time.
                WmsAutoMapper.Mapper.Map(invCountDTO, model);

                model.UPDATED_BY = user.UserID;
                model.UPDATED_DATE = DateTime.Now;
                UpdateInvCount(model);
                ScopedTask.Run(taskUnity =>
                {
                MessageTool.SaveEventLog("WMS", C.R("库存盘点编辑"), JsonConvert.JsonSerializer(invCountDTO),
                    user, userssid,
                    model.INVCOUNT_ID, model.INVCOUNT_DATE?.ToString("yyyy-MM-dd HH:mm:ss"), user.UserName, null, whModel, false, false);
                });
                //保存自定义字段
                pubunity.CR<UdfMethod>(_udfmethod).SaveUdfData(model, invCountDTO, pubunity.CR<WMSUnitOfWork>(_punitOfWork).DataContext);

                _operationLogProcessor.Log(new OperationInfo
                {
                    BussnessId = invCountDTO.INVCOUNT_ID,
                    OperationModule = OperationModule.COUNT,
                    Operation = Operation.Edit
                });
            }
            else
            {
                // New counts always start in CommonStatus.New, and their id is the next number
                // from the "INV_COUNT" sequence.
                invCountDTO.INVCOUNT_STATUS_SC = CommonStatus.New;
                inv_count entity = new inv_count();
                invCountDTO.INVCOUNT_ID = _nextNumberGenService.GenNextNumStr("INV_COUNT", null);
                WmsAutoMapper.Mapper.Map(invCountDTO, entity);
                AutoFillModelData(entity, true);
                // INVCOUNT_DATE is taken from CREATED_DATE after AutoFillModelData has run.
                entity.INVCOUNT_DATE = entity.CREATED_DATE;
                CreateInvCount(entity);
                // The event log is queued before the final commit below. It records the id and
                // date of the new count.
                ScopedTask.Run(taskUnity =>
                {
                MessageTool.SaveEventLog("WMS", C.R("库存盘点新增"), JsonConvert.JsonSerializer(invCountDTO),
                    user, userssid,
                    entity.INVCOUNT_ID, entity.INVCOUNT_DATE?.ToString("yyyy-MM-dd HH:mm:ss"), user.UserName, null, whModel, false, false);
                });
                //保存自定义字段
                pubunity.CR<UdfMethod>(_udfmethod).SaveUdfData(entity, invCountDTO, pubunity.CR<WMSUnitOfWork>(_punitOfWork).DataContext);
                _operationLogProcessor.Log(new OperationInfo
                {
                    BussnessId = invCountDTO.INVCOUNT_ID,
                    OperationModule = OperationModule.COUNT,
                    Operation = Operation.New
                });

            }

            //保存单据状态
            _inv_count_statusRepository.Delete(d => d.ORDER_ID == invCountDTO.INVCOUNT_ID);
            // The existing status rows of the count are deleted and rebuilt, so saving again
            // replaces them instead of adding duplicates. The InvCountStatus fields are used when
            // IS_REC_COUNT is "Y", and the InvCountFirstStatus fields otherwise, including when it
            // is null.
            var fields = typeof(InvCountStatus).GetFields();
            if (invCountDTO.IS_REC_COUNT != "Y"){
                fields = typeof(InvCountFirstStatus).GetFields();
            }
            foreach (FieldInfo field in fields)
            {
                // Fields whose names contain "Part" or "ing" get no status row, for example a name
                // ending in -ing.
                if (!field.Name.Contains("Part") && !field.Name.Contains("ing"))
                {
                    var data = new SCM.WMS7.Model.Models.sys_code_detail();
                    // Each static field value is looked up as a code under "InvCountStatus" in
                    // sys_code_detail. The row supplies the numeric STATUS, the name and SEQ_NO.
                    data = _sys_code_detailRepository.GetByID("InvCountStatus", field.GetValue(field).ToString());
                    inv_count_status inv_count_status = new inv_count_status()
                    {   
                        GUID = Guid.NewGuid().ToString("N"),
                        WH_ID = wh != null ? wh.WH_GID : string.Empty,
                        ORDER_ID = invCountDTO.INVCOUNT_ID,
                        STATUS = int.Parse(data.SYS_CODE),
                        STATUS_NAME = data.SYS_CODE_DESCR_CH,
                        SEQ_NO = data.SEQ_NO
                    };
                    // The step with code "10" is stamped as already executed by the current user,
                    // with its begin and end set to now.
                    if (data.SYS_CODE=="10"){
                        inv_count_status.EXECUTE_BY = user.UserID;
                        inv_count_status.EXECUTE_B_DATE = DateTime.Now;
                        inv_count_status.EXECUTE_E_DATE = DateTime.Now;
                    }
                    AutoFillModelData(inv_count_status, true);
                    if (EnableNewUnitWork) unitWrap.Insert(inv_count_status);
                    else _inv_count_statusRepository.Insert(inv_count_status);
                }
            }

            //保存库存限制详情
            _repo.Delete<inv_count_constraint_detail>(d => d.INVCOUNT_ID == invCountDTO.INVCOUNT_ID);
            // Constraint details are rebuilt in the same way as the status rows: the old ones are
            // deleted, then each item is inserted. A null or empty list leaves the count with
            // none.
            if (constraintList != null && constraintList.Count > 0)
            {
                foreach (var item in constraintList)
                {
                    // Items without an INVCOUNT_ID are attached to this count. Items that already
                    // carry an id keep it.
                    item.INVCOUNT_ID = string.IsNullOrWhiteSpace(item.INVCOUNT_ID) ? invCountDTO.INVCOUNT_ID : item.INVCOUNT_ID;
                    inv_count_constraint_detail inv_count_constraint_detail = new inv_count_constraint_detail();
                    WmsAutoMapper.Mapper.Map(item, inv_count_constraint_detail);
                    AutoFillModelData(inv_count_constraint_detail, true);
                    CommonMethod.ConvertNULL(inv_count_constraint_detail);
                    if (EnableNewUnitWork) unitWrap.Insert(inv_count_constraint_detail);
                    else _repo.Insert(inv_count_constraint_detail);
                }
            }
            // A single commit saves the count, its status rows and its constraints, through the
            // unit of work chosen by EnableNewUnitWork.
            if (EnableNewUnitWork) unitWrap.Commit();
            else _punitOfWork.Commit();


            // Returns the existing id for an edit, or the newly generated one for a create.
            return invCountDTO.INVCOUNT_ID;
        }
    }
}
