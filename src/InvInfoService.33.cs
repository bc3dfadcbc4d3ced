/*
 * Runs stocktake (inventory count) workflows on count headers, their detail lines and per-status
 * timing rows: a first-round review that turns a sampled share of matching first-round lines into
 * new recount lines, saving counted quantities with header status changes, deleting counts, and
 * assigning lines to counters. Detail lines are keyed by count id plus a decimal LINE_ID and typed
 * "FST" or "REC". The header's status moves from a released status to an in-counting status on the
 * first saved line and to a counted status once no line of that type is still New. Changes are
 * staged in units of work and persisted by a later Commit, sometimes inside an explicit database
 * transaction.
 */
using SCM.WMS7.DTO;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.ServiceModel;
using Quantum.FrameWorkCore.Configuration;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EnumerableExtend;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ObjectMapping;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SCM.WMS7.Service.DeviceTask;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.QueryObject;
using C = Quantum.FrameWorkCore.WebUI.C;
using System.Linq.Expressions;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.OperationLog;
using SCM.Contract.WMS7;

namespace SCM.WMS7.Service
{
	/// <summary>
	/// 服务协议：出库预约信息
	/// </summary>
	public partial class InvInfoService : BaseService, IOutboundInfoService
	{
        private void CheckHasDiffInvCountDetail(int totalDetailCount, List<inv_count_detail> details, bool isPartGenerated)
        {
            // Throws only when the count has lines and only difference lines are wanted, yet none
            // are left. For example, 8 lines with none marked IS_DIFF "Y" leaves an empty list
            // after filtering, which raises the error.
            if (totalDetailCount > 0 && isPartGenerated)
            {
                if (details == null || details.Count == 0)
                {
                    throw new BusinessException(C.R("InvAdjInvCountService_00013"));
                }
            }
        }

        private List<inv_count_detail> GetGenerateRECDetails(List<inv_count_detail> details, bool isPartGenerated)
        {
            // When all lines are wanted, the caller's list is returned as is.
            if (!isPartGenerated)
            {
                return details;
            }
            // Removes in place from the caller's list, so the same instance comes back filtered. A
            // null IS_DIFF counts as not "Y" and is removed too.
            details.RemoveAll(n => n.IS_DIFF != "Y");
            return details;
        }

        private void SetRECGenerated(List<inv_count_detail> details)
        {
            // Only flags the entities in memory; they are written to the database only by a later
            // save of these lines.
            foreach (var detail in details)
            {
                detail.IS_GENERATED_REC = "Y";
            }
        }

        private void CheckInvCountDetailCanRCounting(List<inv_count_detail> details)
        {
            // Every line must already be Counted and none may have produced a recount yet. An
            // empty list passes both checks.
            if (details.Any(n => n.INVCOUNT_STATUS_SC != InvCountStatus.Counted))
            {
                throw new BusinessException(C.R("InvAdjInvCountService_00014"));
            }
            if (details.Any(n => n.IS_GENERATED_REC == "Y"))
            {
                throw new BusinessException(C.R("InvAdjInvCountService_00015"));
            }
        }

        /// <summary>
        /// 盘点一次审核
        /// </summary>
        /// <param name="invCountId"></param>
        /// <param name="ownerId"></param>
        public void FirstInvCountSpotCheck(string invCountId, string ownerId)
        {
            var unity = UnityTool.GetUnityContainer();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var _inv_countRuleRepository = unity.Resolve<CrudRepository<inv_count_rule>>();//盘点规则
            var _inv_count_ruleDetailRepository = unity.Resolve<CrudRepository<inv_count_rule_detail>>();//盘点规则详情
            var _inv_countRepository = unity.Resolve<CrudRepository<inv_count>>();//盘点单头
            var _inv_count_detailRepository = unity.Resolve<CrudRepository<inv_count_detail>>();//盘点单详情
            var _inv_count_statusRepository = unity.Resolve<CrudRepository<inv_count_status>>();//盘点单状态表
            var _scmwmsContextFactory = unity.Resolve<DbContextFactory<scmwmsContext>>();
            var _sku_barcodeRepository = unity.Resolve<CrudRepository<sku_barcode>>();
            var _pack_detailRepository = unity.Resolve<CrudRepository<pack_detail>>();
            var invAdjMoveDetailRepository = unity.Resolve<CrudRepositoryBase>();
            var invHoldService = unity.Resolve<InvHoldService>();

            var _wmsUnitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

            // Loads the header first: the status check, the rule id and the new lines' assignment
            // values all come from it.
            var invCountModel = _inv_countRepository.GetByID(invCountId);
            if (invCountModel == null)
            {
                throw new BusinessException(C.R("InvInfoService_000487"));
            }

            //第一次盘点是否有差异
            bool hasDifference = HasIntCountDifference(invCountId, InvCountType.FST);

            #region 非第一次盘点
            //盘点复盘详情表中的 REC 数据是否已经存在
            bool hasDifferenceREC = _inv_count_detailRepository.GetQueryableByQuery(q => q.INVCOUNT_ID == invCountId && q.INVCOUNT_DETAIL_TYPE == "REC").Any<inv_count_detail>();
            // Only header statuses from 30 to 50 inclusive may continue.
            if (invCountModel.INVCOUNT_STATUS_SC < 30 || invCountModel.INVCOUNT_STATUS_SC > 50) //如果盘点单状态不对则退出
            {
                throw new BusinessException(C.R("InvAdjInvCountService_00016"));
            }
            var hasFirstSpotCheck = false;

            // A first round with differences needs its recount lines to exist already. A first
            // round without differences and without recount lines is the case that also releases
            // the header for recount below. When recount lines already exist, sample lines are
            // still added but the header status is left alone.
            if (hasDifference)
            {
                if ((!hasDifferenceREC))
                    throw new BusinessException(C.R("InvAdjInvCountService_00017"));
            }
            else
            {
                if (!hasDifferenceREC)
                    hasFirstSpotCheck = true;
            }
            #endregion

            string zaldafenRatio = CacheSysSetting.GetSettingValue(unity, "SYS-zaldafen-10001");
            // The setting holds a percentage string such as "10%". An empty value or exactly "0%"
            // is refused here; "0" without a sign passes this check but yields a ratio of 0 and
            // fails later on the empty sample.
            if (string.IsNullOrEmpty(zaldafenRatio) || zaldafenRatio == "0%")
            {
                throw new BusinessException(C.R("InvAdjInvCountService_00018"));
            }

            // Strips the percent sign and scales to a fraction, e.g. "10%" gives 0.10. A
            // non-numeric value makes Convert.ToDecimal throw a FormatException.
            var _ratio = Convert.ToDecimal(zaldafenRatio.Replace("%", "")) / 100;

            //获取规则
            var invCountRule = _inv_countRuleRepository.GetByID(invCountModel.INVCOUNT_RULE_ID);
            _inv_count_ruleDetailRepository.GetByQuery(q => q.INVCOUNT_RULE_ID == invCountModel.INVCOUNT_RULE_ID, asNoTracking: true);

            bool systemSwitch = CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10189");
            StringBuilder sbLocation = new StringBuilder();
            var scmWmsContext = new scmwmsContext();

            // Only first-round lines of this count that had no difference are candidates for the
            // sample.
            var invCountDetailList = _inv_count_detailRepository.GetByQuery(q => q.INVCOUNT_ID == invCountId && q.INVCOUNT_DETAIL_TYPE == "FST" && q.IS_DIFF == "N");
            // Keeps the first N lines in the order the query returns them, where N is the count
            // times the ratio converted with Convert.ToInt32, which rounds half to even. For
            // example, 25 lines at 0.10 gives 2.5 and keeps 2, 15 lines gives 1.5 and keeps 2, and
            // 3 lines gives 0.3 and keeps none.
            invCountDetailList = invCountDetailList.Take(Convert.ToInt32(invCountDetailList.Count() * _ratio)).ToList();

            if (invCountDetailList.Count == 0)
            {
                throw new BusinessException(C.R("InvAdjInvCountService_00019"));
            }

            var Querylist = _inv_count_detailRepository.GetByQuery(x => x.INVCOUNT_ID == invCountId);
            decimal maxDetailID = Querylist == null || Querylist.Count == 0 ? 0 : Querylist.FirstOrDefault(x => x.LINE_ID == Querylist.Max(xx => xx.LINE_ID)).LINE_ID + 1;
            List<inv_count_detail> needInvCountDetail = new List<inv_count_detail>();

            // The list field is replaced with a fresh instance on each call, so entries left over
            // from an earlier call are dropped.
            secInventroyByInvcountSql = new List<string>();

            IsHoldInv(invCountRule);

            foreach (var detail in invCountDetailList)
            {
                // Units per case for the line's pack at level "3", used to express the recorded
                // quantity in whole cases.
                decimal pacakCaseQty = _pack_detailRepository.GetPackQtyByPackLevel(detail.PACK_ID, "3");

                var newDetail = GenerateRecDetail(invCountModel, maxDetailID, detail);
                newDetail.IS_ADD = "N";
                newDetail.IS_DIFF = "N";
                newDetail.CASE_LEVEL_QTY = pacakCaseQty;
                // The division is truncated, never rounded. For example, 25 units with 12 per case
                // gives 2.083 and stores 2.
                newDetail.INV_CASE_QTY = Math.Truncate(CommonMethod.GetDecDivide(new decimal?[] { detail.INV_QTY, pacakCaseQty }));//库存主单位数量/(箱=》个换算比例)
                newDetail.ORIGINAL_INV_QTY = detail.INV_QTY;
                // Overwrites the 0 that GenerateRecDetail sets with the first-round value.
                newDetail.COUNT_QTY = detail.COUNT_QTY;//countqty的值用不到、赋值是 为了解决键值不重复

                newDetail.AutoFillModelData(unity, true, false);
                SetDeviceTaskRelated(newDetail, invCountRule);
                needInvCountDetail.Add(newDetail);

                // Moves the number on for every generated line, so the new lines get consecutive
                // LINE_IDs.
                maxDetailID++;
            }

            // Whatever this leaves in needInvCountDetail is what the next two calls check and
            // insert.
            FilterSkusByRule(unity.Resolve<SCM.WMS7.Service.Common.CacheOwnerInfo>(), invCountRule, needInvCountDetail);

            //插入盘点REC头表和行表
            CheckInvCountDetails(needInvCountDetail);

            CreateInvCountDetail(needInvCountDetail);

            // Set whether or not the header is released for recount below.
            invCountModel.INV_COUNT_UDF1 = "Y";//标记为已经审核过的

            //非第一次盘点时需要判断
            if (hasFirstSpotCheck)
            {
                // Only the first review of a count without differences moves the header to
                // released-for-recount and stamps its status row.
                invCountModel.INVCOUNT_STATUS_SC = InvCountStatus.RCReleased;
                AutoFillModelData(invCountModel, true);

                UpdateInvCount(invCountModel);

                // Takes the first status row for RCReleased; indexing throws when the count has no
                // such row.
                var invCountStatusModel = _inv_count_statusRepository.GetByQuery(q => q.ORDER_ID == invCountId && q.STATUS == InvCountStatus.RCReleased).ToList()[0];

                // The release is immediate, so the begin and end times are the same moment.
                invCountStatusModel.EXECUTE_B_DATE = DateTime.Now;
                invCountStatusModel.EXECUTE_E_DATE = DateTime.Now;

                AutoFillModelData(invCountStatusModel, true);
                _inv_count_statusRepository.Update(invCountStatusModel);
                //日志：创建盘点复盘
                _operationLogProcessor.Log(new OperationInfo
                {
                    BussnessId = invCountId,
                    OperationModule = OperationModule.COUNT,
                    Operation = Operation.NewRECCountDetail
                });

            }

            var msgTool = pubunity.Resolve<MessageTool>();
            // The transaction is opened on the shared unit of work's database context; the staged
            // changes above are saved inside it.
            using (var tran = this._punitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    if (hasFirstSpotCheck)
                    {
                        // The outbound event record is only created for the release case and is
                        // staged into the same save as the recount lines.
                        _wmsUnitOfWork.Insert<event_log>(msgTool.GenerateEventLog("WMS", C.R(StandardPostEventCode.IN_POST_INVCOUNT_CREATE_REC.GetDescription()), new { INVCOUNT_ID = invCountId, WH_GID = CommonMethod.GetWhGid(unity) }, invCountId));
                        _wmsUnitOfWork.OnlyCommitToUnitOfWork();
                    }
                    // The unit of work is saved before the transaction commits.
                    unitOfWork.Commit();

                    //提交事务
                    tran.Commit();

                    // The event is sent only after the transaction has committed, so a rollback
                    // never sends it.
                    if (hasFirstSpotCheck)
                    {
                        //发送事件
                        msgTool.SendEventLog(unity);
                    }

                }
                catch (Exception ex)
                {
                    //回滚事务
                    try
                    { tran.Rollback(); }
                    catch (Exception exRollback)
                    {
                        // A failing rollback is logged at debug level only, and the original
                        // exception is the one rethrown.
                        LogEx.LogDebug(exRollback.Message);
                    }

                    throw ex;
                }
            }
        }

        private static void SetDeviceTaskRelated(inv_count_detail invCountDetail, inv_count_rule invCountRule)
        {
            // Equipment and device task links copied from the source line are cleared.
            // IS_CREATE_DEVICE_TASK takes the rule's flag, or null when there is no rule.
            invCountDetail.EQUIPMENT_CODE = "";
            invCountDetail.DEVICE_INTERACTIVE_TASK_ID = "";
            invCountDetail.IS_CREATE_DEVICE_TASK = invCountRule?.IS_GENERATE_DEVICE_TASK;
        }

        private static inv_count_detail GenerateRecDetail(inv_count invCountModel, decimal lineID, inv_count_detail detail)
        {
            var newDetail = new inv_count_detail();
            // Copies every mapped field from the first-round line, then the lines below override
            // the key, type and status and clear all counting results.
            detail.MapData<inv_count_detail, inv_count_detail>(newDetail);
            newDetail.INVCOUNT_ID = invCountModel.INVCOUNT_ID;
            newDetail.LINE_ID = lineID;
            newDetail.INVCOUNT_STATUS_SC = CommonStatus.New;
            newDetail.INVCOUNT_DETAIL_TYPE = "REC";
            newDetail.UOM_ID = detail.UOM_ID;
            newDetail.EA_UOM_ID = detail.EA_UOM_ID;
            newDetail.PACK_QTY = detail.PACK_QTY;
            newDetail.ASSIGN_BY = invCountModel.ASSIGN_BY;
            newDetail.ASSIGN_DATE = invCountModel.ASSIGN_DATE;
            newDetail.IS_WITHOUT_OVERAGE = detail.IS_WITHOUT_OVERAGE;
            newDetail.INV_QTY = detail.INV_QTY;
            // The recount starts from zero counted, zero difference and zero cases, with no
            // counter, count date, remark or reason.
            newDetail.COUNT_QTY = 0;
            newDetail.DIFF_QTY = 0;
            newDetail.COUNT_CASE_QTY = 0;
            newDetail.ADJ_CASE_QTY = 0;
            newDetail.IC_REMARK = null;
            newDetail.INV_COUNT_DIFF_REASON = null;
            newDetail.COUNTED_BY = null;
            newDetail.COUNTED_DATE = null;
            // An empty or null SKU property defaults to "OK".
            newDetail.SKU_PROPERTY = string.IsNullOrEmpty(detail.SKU_PROPERTY) ? "OK" : detail.SKU_PROPERTY;
            return newDetail;
        }


        /// <summary>
        /// 删除库存盘点
        /// </summary>
        /// <param name="keylist"></param>
        public void DeleteInvCount(List<Object[]> keylist)
        {
            // User and session are read once on the calling thread and captured by the deferred
            // event-log tasks below.
            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();

            foreach (var key in keylist)
            {
                var invCount = _inv_countRepository.GetByID(key);

                // Each header's status rows are removed together with the header itself.
                _inv_count_statusRepository.Delete(x => x.ORDER_ID == invCount.INVCOUNT_ID);
                _inv_countRepository.Delete(invCount);

                // One delete event per header is scheduled here, holding a snapshot of the header
                // mapped to its edit DTO.
                ScopedTask.Run(taskUnity =>
                {
                    SCM.WMS7.Service.Tools.MessageTool.SaveEventLog("WMS", C.R("库存盘点删除"), JsonConvert.JsonSerializer(invCount.MapData<inv_count, InvCountEditDTO>(new InvCountEditDTO()), false), user, userssid);
                });

            }

            // A single Commit persists the deletions for every key together.
            _punitOfWork.Commit();
        }

        /// <summary>
        ///批量保存库存盘点详情
        /// </summary>
        /// <param name="detailDTOs"></param>
        /// <param name="detailType"></param>
        public void BatchSaveInvCountDetail2(List<InvCountDetailEditDTO> detailDTOs, string detailType)
        {
            // Each line is saved in its own transaction. If one fails, the loop stops there and
            // the lines saved before it stay committed.
            detailDTOs.ForEach(d => SaveInvCountDetail2(d, detailType));
        }

        /// <summary>
        /// 保存库存盘点详情
        /// </summary>
        /// <param name="detailDTO"></param>
        public void SaveInvCountDetail2(InvCountDetailEditDTO detailDTO, string detailType)
        {
            using (var tran = this._punitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // With the default isCommit this call saves the unit of work itself, inside
                    // the transaction opened above.
                    SaveInvCountDetail(detailDTO, detailType);
                    //提交事务
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    //回滚事务
                    try
                    { tran.Rollback(); }
                    catch (Exception exRollback)
                    {
                        LogEx.LogDebug(exRollback.Message);
                    }

                    throw ex;
                }
            }
        }

        public void SaveInvCountDetail(InvCountDetailEditDTO detailDTO, string detailType,bool isCommit=true)
        {
            var invCountRuleRepository = pubunity.Resolve<CrudRepositoryBase>();
            var invHoldService = pubunity.Resolve<InvHoldService>();
            var _wmsUnitOfWork = pubunity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

            var countStatus = InvCountStatus.Counted;
            var releaseStatus = InvCountStatus.CReleased;
            var countingStatus = InvCountStatus.InCounting;

            // Any detail type other than "REC" uses the first-round status set: Counted, CReleased
            // and InCounting. "REC" switches to Recounted, RCReleased and InRecounting.
            if ("REC" == detailType)
            {
                countStatus = InvCountStatus.Recounted;
                releaseStatus = InvCountStatus.RCReleased;
                countingStatus = InvCountStatus.InRecounting;
            }
            // Loaded by the composite key of count id and line number.
            var invCountDetailModel = _inv_count_detailRepository.GetByID(new object[]
            {
                detailDTO.INVCOUNT_ID,
                detailDTO.LINE_ID
            });
            invCountDetailModel.COUNT_QTY = detailDTO.COUNT_QTY;
            invCountDetailModel.DIFF_QTY = detailDTO.DIFF_QTY;
            //新增字段
            if (invCountDetailModel.DIFF_QTY != null && invCountDetailModel.DIFF_QTY != 0)
            {
                invCountDetailModel.IS_DIFF = "Y";
            }

            invCountDetailModel.COUNTED_BY = detailDTO.COUNTED_BY;
            invCountDetailModel.COUNTED_DATE = detailDTO.COUNTED_DATE;
            invCountDetailModel.INVCOUNT_STATUS_SC = countStatus;
            invCountDetailModel.COUNT_CASE_QTY = detailDTO.COUNT_CASE_QTY;
            invCountDetailModel.ADJ_CASE_QTY = detailDTO.ADJ_CASE_QTY;
            invCountDetailModel.IC_REMARK = detailDTO.IC_REMARK;
            invCountDetailModel.IC_DUDF1 = detailDTO.IC_DUDF1;
            invCountDetailModel.IC_DUDF2 = detailDTO.IC_DUDF2;
            invCountDetailModel.IC_DUDF7 = detailDTO.IC_DUDF7;
            invCountDetailModel.IC_DUDF8 = detailDTO.IC_DUDF8;

            invCountDetailModel.AutoFillModelData(pubunity, true, false);
            UpdateInvCountDetail(invCountDetailModel);

            var _invCountModel = this._inv_countRepository.GetByID(new object[]
            {
                detailDTO.INVCOUNT_ID
            });
            if (_invCountModel == null)
            {
                throw new BusinessException(C.R("InvInfoService_000487"));
            }

            var _inv_count_ruleModel = invCountRuleRepository.GetByID<inv_count_rule>(new object[] { _invCountModel.INVCOUNT_RULE_ID });
            // The first line saved after release stamps the begin time on the status row for the
            // counted status and moves the header to the in-counting status.
            if (_invCountModel.INVCOUNT_STATUS_SC == releaseStatus)
            {

                // Indexing [0] throws when no status row exists for that status.
                var _inv_count_statusModel = this._inv_count_statusRepository.GetByQuery(q => q.ORDER_ID == detailDTO.INVCOUNT_ID && q.STATUS == countStatus).ToList<inv_count_status>()[0];
                _inv_count_statusModel.EXECUTE_B_DATE = DateTime.Now;

                AutoFillModelData(_inv_count_statusModel, true);
                this._inv_count_statusRepository.Update(_inv_count_statusModel);

                _invCountModel.INVCOUNT_STATUS_SC = countingStatus;
                AutoFillModelData(_invCountModel, true);
                UpdateInvCount(_invCountModel);
            }
            //获取此次抽盘未完成的单行
            var invCountDetailNotFinsJudge = this._inv_count_detailRepository.GetByQuery(q => q.INVCOUNT_ID == detailDTO.INVCOUNT_ID && q.INVCOUNT_DETAIL_TYPE == detailType).FindAll(q => q.INVCOUNT_STATUS_SC == InvCountStatus.New);
            //如果此次抽盘全部单行完成则更新盘点单状态
            if (invCountDetailNotFinsJudge.Count == 0)
            {
                var _inv_count_statusModel = this._inv_count_statusRepository.GetByQuery(q => q.ORDER_ID == detailDTO.INVCOUNT_ID && q.STATUS == countStatus).ToList<inv_count_status>()[0];
                _inv_count_statusModel.EXECUTE_E_DATE = DateTime.Now;

                AutoFillModelData(_inv_count_statusModel, true);
                this._inv_count_statusRepository.Update(_inv_count_statusModel);

                _invCountModel.INVCOUNT_STATUS_SC = countStatus;
                AutoFillModelData(_invCountModel, true);
                UpdateInvCount(_invCountModel);
            }

            _operationLogProcessor.Log(new OperationInfo
            {
                BussnessId = detailDTO.INVCOUNT_ID,
                BussnessLineIds = detailDTO.LINE_ID.ToString(),
                OperationModule = OperationModule.COUNT,
                Operation = Operation.EditDetail
            });


            // Releases holds for just the saved line, always passing the Counted status.
            UnHolodInvs(InvCountStatus.Counted, invHoldService, _inv_count_ruleModel, _invCountModel, new List<decimal>() { detailDTO.LINE_ID });

            _wmsUnitOfWork.OnlyCommitToUnitOfWork();
            // Passing isCommit as false leaves the final Commit of the shared unit of work to the
            // caller.
            if (isCommit)
            {
                _punitOfWork.Commit();
            }
            
        }

        /// <summary>
        /// 保存任务指派
        /// </summary>
        public void SaveTaskAssign(string countId, string lineId, string assignBy, string assignDate)
        {
            // decimal.Parse throws a FormatException on a non-numeric line number.
            decimal parsedLineID = decimal.Parse(lineId);
            inv_count_detail model = _inv_count_detailRepository.GetByID(countId, parsedLineID);

            model.ASSIGN_BY = assignBy;
            // An empty date leaves the line's existing assignment date unchanged.
            if (!string.IsNullOrEmpty(assignDate))
            {
                model.ASSIGN_DATE = DateTime.Parse(assignDate);
            }

            // The log shows the line's resulting date, which is either the new one or the one
            // kept.
            _operationLogProcessor.UdfLog(new UdfOperationInfo
            {
                BussnessId = countId,
                OperationModule = OperationModule.COUNT,
                OperationLog = $"#任务指派##指派人#:{assignBy}#指派时间#:{model.ASSIGN_DATE?.ToString("yyyy-MM-dd HH:mm:ss")}"
            });
            _punitOfWork.Commit();
        }

        //优化盘点单任务指派
        public void AssignTask(string invCountId, List<decimal> lineIds, string assignBy, DateTime? assignDate)
        {
            // Loaded with tracking on, so the edits in the loop are persisted by the Commit at the
            // end. Ids that match no line are ignored.
            var lines = _inv_count_detailRepository.GetByQuery(n => n.INVCOUNT_ID == invCountId && lineIds.Contains(n.LINE_ID), asNoTracking: false);
            // Validation runs before any line is changed.
            CheckDetailIsOpen(lines);
            foreach (var line in lines)
            {
                line.ASSIGN_BY = assignBy;
                // A null date clears the assignment date here, unlike SaveTaskAssign, which keeps
                // the old one.
                line.ASSIGN_DATE = assignDate;
            }
            // One log entry covers the whole batch of lines.
            _operationLogProcessor.UdfLog(new UdfOperationInfo
            {
                BussnessId = invCountId,
                OperationModule = OperationModule.COUNT,
                OperationLog = $"#任务指派##指派人#:{assignBy}#指派时间#:{assignDate}"
            });

            _punitOfWork.Commit();
        }
    }
}
