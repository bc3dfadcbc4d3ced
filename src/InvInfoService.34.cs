/*
 * Removes count detail lines of one type (first count or recount) from an inv_count order and
 * rolls the order's status back to match the lines that are left. Both DeleteInvCountDetail
 * overloads follow the same path: load the order and its rule, reject lines that are not New,
 * delete them, pass their line ids to UnHolodInvs, then recompute the order status. The status
 * rows of inv_count_status get their execute dates cleared or stamped to match, and the status
 * change is logged. Deletions, status edits and logs are collected in the unit of work and
 * committed together at the end. Count rule validators can also be run for a given step.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWork.Common;
using Quantum.FrameWork.Data;
using Quantum.FrameWork.Service;
using Quantum.FrameWork.Service.Service;
using Quantum.FrameWork.UI;
using Quantum.FrameWork.WorkContext;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Expressions;
using Quantum.FrameWorkCore.ExprTransform;
using Quantum.FrameWorkCore.ExtensionMethods;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UI;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Utility;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.Log.ForService;
using SCM.Contract.Message;
using SCM.Contract.WebApi.Suppliers;
using SCM.Contract.WMS7.RecordLastDate;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.ASN.Temp;
using SCM.WMS7.DTO.CountService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inv;
using SCM.WMS7.DTO.InvAdj;
using SCM.WMS7.DTO.OutboundService;
using SCM.WMS7.DTO.PickService;
using SCM.WMS7.DTO.WaveService;
using SCM.WMS7.Model;
using SCM.WMS7.Model.DapperRepository;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.RedisRepository;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.QueService;
using SCM.WMS7.RedisRepository;
using SCM.WMS7.SaveService;
using SCM.WMS7.Service;
using SCM.WMS7.Service.ASN.Temp;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.InvCountRuleStrategy;
using SCM.WMS7.Service.Cost.CostAndDesignate;
using SCM.WMS7.Service.Cost.CostProcessor;
using SCM.WMS7.Service.Cost.ICostAndDesignate;
using SCM.WMS7.Service.Cost.ICostProcessor;
using SCM.WMS7.Service.Cost.ICostUtil;
using SCM.WMS7.Service.EFExCoreObject;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Pickup;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WaveService;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using static SCM.WMS7.DTO.Enum.InvCountType;
using static SCM.WMS7.DTO.Enum.InvCountStatus;
using static SCM.WMS7.DTO.Enum.InvCountFirstStatus;
using Microsoft.Extensions.Configuration;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 库存信息服务实现
    /// </summary>
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Passes only when every detail still has InvCountStatus.New; an empty list passes.
        /// </summary>
        private void CheckDetailIsOpen(List<inv_count_detail> details)
        {
            if (details.Any(n => n.INVCOUNT_STATUS_SC != InvCountStatus.New))
            {
                throw new BusinessException("非开放状态不允许指派".GetI18nValue());
            }
        }

        /// <summary>
        /// Unlike the other overload, detailType comes first and the lines are picked by a
        /// comma-separated list of LINE_ID values.
        /// </summary>
        public void DeleteInvCountDetail(string detailType, string countId, string lineIds)
        {
            IWmsWorkContext unit = UnityTool.GetUnityContainer(); ;
            var repo = unit.Resolve<CrudRepositoryBase>();
            var invService = unit.Resolve<InvHoldService>();
            var uow = unit.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            var order = repo.GetByID<inv_count>(countId);
            var _taskControlServ = unit.Resolve<TaskControlService>();
            if (order == null)
            {
                throw new BusinessException("InvInfoService_000487".GetI18nValue());
            }
            var rule = repo.GetByID<inv_count_rule>(order.INVCOUNT_RULE_ID);
            int countStatus = 0;
            // Empty entries are dropped, so "3,5,,7" gives [3, 5, 7]. A non-numeric entry makes
            // Convert.ToDecimal throw before anything is changed.
            var listKey = lineIds.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(n => Convert.ToDecimal(n)).ToList();
            // All details of the count are loaded once. Both the lines to delete and the remaining
            // lines are filtered from this one list in memory.
            var details = repo.GetByQuery<inv_count_detail>(s => s.INVCOUNT_ID == countId).ToList();
            // Both the id and the type must match. A line with a listed id but of the other count
            // type is kept.
            var deleteQuery = details.Where(n => listKey.Contains(n.LINE_ID) && n.INVCOUNT_DETAIL_TYPE == detailType);
            var deleteDetails = deleteQuery.ToList();
            if (deleteDetails == null) { throw new BusinessException("无需要处理的数据"); }
            // One non-New line in the selection rejects the whole request before any task is
            // cancelled or any line is deleted.
            if (deleteDetails.Any(n => n.INVCOUNT_STATUS_SC != InvCountFirstStatus.New))
            {
                throw new BusinessException("InvAdjInvCountService_00020".GetI18nValue());
            }
            _taskControlServ.CancelTaskData(deleteDetails.ToArray(), false, true);
            // Passes IsCommit = false so the log entry goes into the same final commit as the
            // deletion.
            _operationLogProcessor.Log(new OperationInfo() { BussnessId = countId, OperationModule = OperationModule.COUNT, Operation = Operation.DeleteDetail, IsCommit = false });
            UnHolodInvs(0, invService, rule, order, listKey);
            uow.Delete(deleteDetails);
            // These are the same-type lines left after the deletion; they decide whether the order
            // status moves.
            var plusDetails = details.Where(n => !listKey.Contains(n.LINE_ID) && n.INVCOUNT_DETAIL_TYPE == detailType).ToList();
            // The status changes only if nothing of this type is left, or if every remaining line
            // is Counted or Recounted. Remaining statuses {Counted, Recounted} move the order;
            // {Counted, New} leave it as it is.
            if (plusDetails.Count == 0 || plusDetails.Count(n => n.INVCOUNT_STATUS_SC == InvCountStatus.Counted || n.INVCOUNT_STATUS_SC == InvCountStatus.Recounted) == plusDetails.Count)
            {
                int releasedStatus = detailType == InvCountType.FST ? InvCountStatus.CReleased : InvCountStatus.RCReleased;
                if (plusDetails.Count == 0)
                {
                    // With no lines of this type left, the order returns to the state it had
                    // before the release. A first count goes back to New; a recount goes back to
                    // Counted.
                    if (detailType == InvCountType.FST)
                    {
                        countStatus = InvCountStatus.New;
                    }
                    else
                    {
                        countStatus = InvCountStatus.Counted;
                        // When the last recount line goes, first-count lines not named in lineIds
                        // get their IS_GENERATED_REC flag reset.
                        var lastRecordDetails = details.Where(n => !listKey.Contains(n.LINE_ID) && n.INVCOUNT_DETAIL_TYPE == InvCountType.FST).ToList();
                        RestoreReplayFlag(lastRecordDetails);
                    }
                    // The status row of the matching release (CReleased or RCReleased) has its
                    // begin and end dates blanked.
                    inv_count_status status = _repo.Get<inv_count_status>(q => q.ORDER_ID == countId && q.STATUS == releasedStatus, false); //移除已释放状态时间
                    status.EXECUTE_B_DATE = null;
                    status.EXECUTE_E_DATE = null;
                }
                else
                {
                    if (detailType == InvCountType.FST)
                    {
                        countStatus = InvCountStatus.Counted;
                    }
                    else
                    {
                        countStatus = InvCountStatus.Recounted;
                    }
                    // When all remaining lines are done, the status row for the new
                    // Counted/Recounted state gets its end time set to now.
                    var status = _repo.Get<inv_count_status>(q => q.ORDER_ID == countId && q.STATUS == countStatus, false);
                    status.EXECUTE_E_DATE = DateTime.Now;
                }
                // Written before the assignment below, so the message still holds the old status.
                _operationLogProcessor.UdfLog(new UdfOperationInfo() { BussnessId = countId, OperationModule = OperationModule.COUNT, OperationLog = $"#状态变更##原状态#:{order.INVCOUNT_STATUS_SC}#变更后状态#:{countStatus}", IsCommit = false });
                order.INVCOUNT_STATUS_SC = countStatus;
            }
            uow.ResetCommit();
            uow.Commit();
        }

        /// <summary>
        /// 删除盘点单已产生的补录明细时，同时把补录的相关标志位恢复
        /// </summary>
        /// <param name="plusDetails"></param>
        private void RestoreReplayFlag(List<inv_count_detail> plusDetails)
        {
            // A null list is skipped; each line gets "N" regardless of its current flag.
            plusDetails?.ForEach(x =>
            {
                x.IS_GENERATED_REC = "N";
            });
        }

        /// <summary>
        /// 删除盘点明细
        /// </summary>
        /// <param name="countId"></param>
        /// <param name="details"></param>
        public void DeleteInvCountDetail(string countId, string detailType, List<inv_count_detail> details)
        {
            // An empty list is rejected before any repository is resolved.
            if (details.Count == 0)
            {
                throw new BusinessException("盘点单[{0}]没有需要删除的明细".GetI18nValue());
            }
            var repo = pubunity.Resolve<CrudRepositoryBase>();
            var invService = pubunity.Resolve<InvHoldService>();
            var uow = pubunity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            var invCountRepo = pubunity.Resolve<CrudRepository<inv_count>>();
            var invCountDetailRepo = pubunity.Resolve<CrudRepository<inv_count_detail>>();
            var statusRepo = pubunity.Resolve<CrudRepository<inv_count_status>>();
            var order = invCountRepo.GetByID(countId);
            if (order == null)
            {
                throw new BusinessException("InvInfoService_000487".GetI18nValue());
            }
            var rule = repo.GetByID<inv_count_rule>(order.INVCOUNT_RULE_ID);
            int countStatus = 0;
            // Each line must be New and of detailType. The first line that fails throws, so lines
            // queued for deletion earlier are never committed.
            foreach (var detail in details)
            {
                // Only used as the label placed into the error messages.
                string yiju = detailType == InvCountType.FST ? "初盘" : "复盘";
                if (detail.INVCOUNT_STATUS_SC != InvCountFirstStatus.New)
                {
                    throw new BusinessException("InvAdjInvCountService_00021".GetI18nValue().FormatStr(yiju));
                }
                if (detail.INVCOUNT_DETAIL_TYPE != detailType)
                {
                    throw new BusinessException("InvAdjInvCountService_00022".GetI18nValue().FormatStr(detail.LINE_ID, yiju));
                }
                uow.Delete(detail);
            }
            var lineIds = details.Select(n => n.LINE_ID).ToList();
            // Holds are released for the deleted line ids, passed as decimals.
            UnHolodInvs(0, invService, rule, order, lineIds.Select(n => Convert.ToDecimal(n)).ToList());
            List<int> statusList = null;
            // Collects the distinct statuses of the same-type lines that are not being deleted. Up
            // to 1000 ids, the distinct step runs in the query.
            if (details.Count <= 1000)
            {
                statusList = invCountDetailRepo.GetQueryableByQuery(n => n.INVCOUNT_ID == countId && n.INVCOUNT_DETAIL_TYPE == detailType && !lineIds.Contains(n.LINE_ID)).Select(n => n.INVCOUNT_STATUS_SC).Distinct().ToList();
            }
            else
            {
                //如果盘点明细行数很大的时候，比如超过2W行的时候，那么Any判断大概耗时1分钟，所以用这种方式去判断
                var hashLineIs = lineIds.ToHashSet();
                statusList = new List<int>();
                var query = invCountDetailRepo.GetQueryableByQuery(n => n.INVCOUNT_ID == countId && n.INVCOUNT_DETAIL_TYPE == detailType && !lineIds.Contains(n.LINE_ID));
                // Only status and line id are loaded. Statuses are de-duplicated in memory, and
                // deleted ids are filtered again through the HashSet.
                foreach (var q in query.Select(n => new { n.INVCOUNT_STATUS_SC, n.LINE_ID }).ToList())
                {
                    if (!hashLineIs.Contains(q.LINE_ID) && !statusList.Contains(q.INVCOUNT_STATUS_SC))
                    {
                        statusList.Add(q.INVCOUNT_STATUS_SC);
                    }
                }
            }

            // Saved so that a status change can be detected and logged at the end.
            int saveSTtus = order.INVCOUNT_STATUS_SC;
            // With no remaining lines, the released status dates are cleared. The order goes back
            // to New for a first count, or Counted for a recount, the same as the other overload.
            if (statusList.Count == 0)
            {
                int releasedStatus = detailType == InvCountType.FST ? InvCountStatus.CReleased : InvCountStatus.RCReleased;
                var status = statusRepo.Get(q => q.ORDER_ID == countId && q.STATUS == releasedStatus, false); //移除已释放状态时间
                status.EXECUTE_B_DATE = null;
                status.EXECUTE_E_DATE = null;
                order.INVCOUNT_STATUS_SC = detailType == InvCountType.FST ? InvCountStatus.New : InvCountStatus.Counted;
                UpdateInvCount(order);
            }
            else if (!statusList.Any(n => n.IsNotIn(InvCountStatus.Counted, InvCountStatus.Recounted)))
            {
                // Reached only when every remaining status is Counted or Recounted. For example,
                // statusList {Counted} on a first count sets the order to Counted and stamps that
                // status row's end time. Mixed statuses leave the order untouched.
                order.INVCOUNT_STATUS_SC = detailType == InvCountType.FST ? InvCountStatus.Counted : InvCountStatus.Recounted;
                UpdateInvCount(order);
                countStatus = order.INVCOUNT_STATUS_SC;
                statusRepo.Get(q => q.ORDER_ID == countId && q.STATUS == countStatus, false).EXECUTE_E_DATE = DateTime.Now;
            }
            // The status-change log is written only when the order status actually moved. The
            // DeleteDetail log below is always written.
            if (saveSTtus != order.INVCOUNT_STATUS_SC)
            {
                _operationLogProcessor.UdfLog(new UdfOperationInfo() { BussnessId = countId, OperationModule = OperationModule.COUNT, OperationLog = $"#状态变更##原状态#:{saveSTtus}#变更后状态#:{order.INVCOUNT_STATUS_SC}" });
            }
            _operationLogProcessor.Log(new OperationInfo() { BussnessId = countId, OperationModule = OperationModule.COUNT, Operation = Operation.DeleteDetail });
            uow.Commit();
        }

        /// <summary>
        /// 调用盘点规则
        /// </summary>
        /// <param name="step"></param>
        /// <param name="order"></param>
        /// <param name="rule"></param>
        public void InvCountRuleStrategyValidation(int step, inv_count order, inv_count_rule rule, string promptOptions = null)
        {
            // Builder yields the validators that apply to this step, rule and order, and Check
            // runs on each in the order they are yielded.
            foreach (var strategyValidationBuilder in InvCountRuleStrategyValidationBuilder.Builder(step, pubunity, rule, order, promptOptions))
            {
                strategyValidationBuilder.Check();
            }
        }
    }
}
