/*
 * Covers four jobs: stockup checks and pick-line generation, inventory-count task assignment,
 * building a query model from an object's properties, and refreshing a single order detail row.
 * The count-assignment flow shares state across calls: SetInvCountTask fills _canInvCountTaskDatas
 * and SetTaskAssignRuleId sets _taskAssignRuleId. LockInvCountTask then reads both, so both
 * setters must run first. It validates, locks every distinct task id and assigns all loaded
 * details to the login user in one commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using AutoMapper;
using Dapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using QueryModel = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.ApplicationService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class ZaldafenService : IZaldafenService, IAppService
    {
        /// <summary>
        /// 检查是否有出库单号缺备货
        /// </summary>
        /// <param name="shippingOrderId">出库单号</param>
        /// <param name="stockups">备货</param>
        /// <exception cref="BusinessException"></exception>
        private void CheckHasStockups(string shippingOrderId, List<shipping_stockup_detail> stockups)
        {
            // An empty stockup list is treated as missing data for the order and stops processing
            // with a business error naming the order.
            if (!stockups.Any())
            {
                throw new BusinessException(string.Format(C.R("[{0}]未查询到对应的备货明细"), shippingOrderId));
            }
        }

        /// <summary>
        /// 生成出库拣货明细
        /// </summary>
        /// <param name="produceDate">生产日期</param>
        /// <param name="lpnId">LpnId</param>
        /// <param name="toLpnId">ToLpnId</param>
        /// <param name="stockupDetailList">可用的备货</param>
        /// <param name="stockups">需要生成的备货</param>
        /// <param name="surplusQty">剩余拣货数量</param>
        /// <param name="lot">批次属性</param>
        private decimal GenerateStockupPickDetails(DateTime produceDate, string lpnId, string toLpnId,
            List<shipping_stockup_detail> stockupDetailList, List<ShippingWaveStockupDTO> stockups, decimal surplusQty,
            LotAttributeEditDTO lot = null)
        {
            // Walks the available stockups in list order, letting each cover as much of the
            // remaining quantity as it still has outstanding. For example, with surplus 10 and
            // outstanding 4 then 8, it picks 4, then 6, then stops. A positive return value is
            // quantity no stockup could cover.
            foreach (var dbStockup in stockupDetailList)
            {
                var stockup = new ShippingWaveStockupDTO
                {
                    OWNER_ID = dbStockup.OWNER_ID,
                    LOC = dbStockup.LOC,
                    ORDER_LINE_ID = dbStockup.ORDER_LINE_ID ?? 0,
                    PICKED_QTY = Math.Min(dbStockup.STOCKUP_QTY - dbStockup.PICKED_QTY ?? 0, surplusQty),
                    SHIPPING_ORDER_ID = dbStockup.SHIPPING_ORDER_ID,
                    LINE_ID = Convert.ToDecimal(dbStockup.LINE_ID),
                    SKU_ID = dbStockup.SKU_ID,
                    PRODUCE_DATE = produceDate,
                    LPN_ID = lpnId.GetRealString(),
                    TO_LPN_ID = toLpnId.GetRealString(),
                };
                if (lot != null) stockup.Extend(lot);
                surplusQty -= stockup.PICKED_QTY ?? 0;
                stockups.Add(stockup);
                // The exact-zero test works because Math.Min never lets the picked amount exceed
                // the remainder. A row with nothing outstanding still adds a zero-quantity entry.
                if (surplusQty == 0) break;
            }

            return surplusQty;
        }

        public void SetInvCountTask(List<string> taskIdList)
        {
            // The loaded detail rows are the only input for the checks, locks and assignment in
            // LockInvCountTask.
            _canInvCountTaskDatas = _repo.GetByQuery<inv_count_detail>(p => taskIdList.Contains(p.INVCOUNT_TASK_ID), true, false);
        }


        public void SetTaskAssignRuleId(string taskAssignRuleId)
        {
            _taskAssignRuleId = taskAssignRuleId;
        }

        /// <summary>
        /// 进行盘点任务明细锁定
        /// </summary>
        public void LockInvCountTask()
        {
            // All three checks run before any lock is taken. The order is: the task set is
            // non-empty, no detail is already assigned, and the rule's cap is not reached.
            CheckInvcountDetail();
            CheckInvCountTask();
            CheckMaxTaskCount();
            using (var qLock =
                FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("InvCountTask", null, null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                // The lock is scoped to the current warehouse, and this must be set before any
                // task id is initialised.
                qLock.SetWhId(_unity.GetWhGid());
                //进行库存锁定
                foreach (var taskId in _canInvCountTaskDatas.Select(n => n.INVCOUNT_TASK_ID).Distinct().ToList())
                {
                    // The same lock manager is re-initialised once per distinct task id, so rows
                    // sharing a task id lock it only once.
                    qLock.Init(taskId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                    qLock.Lock();
                }

                // Assignment runs inside the using block, so the commit happens while the task
                // locks are still held.
                AssignInvCountTask();
            }
        }

        private void CheckInvcountDetail()
        {
            if (!_canInvCountTaskDatas.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000092"));
            }
        }

        private void CheckInvCountTask()
        {
            foreach (var task in _canInvCountTaskDatas)
            {
                // One already-assigned detail rejects the whole batch. The message carries that
                // task id and its assignee.
                if (!string.IsNullOrEmpty(task.ASSIGN_BY))
                {
                    throw new BusinessException(string.Format(C.R("CustomsDeclaration_000110"), task.INVCOUNT_TASK_ID,
                        task.ASSIGN_BY));
                }
            }
        }

        private void CheckMaxTaskCount()
        {
            var taskRule = _repo.Get<task_assign_rule_detail>(n => n.TASK_ASSIGN_RULE_ID == _taskAssignRuleId, false);
            // A missing rule or a cap of zero or less means there is no limit, and the check is
            // skipped.
            if (taskRule != null && taskRule.MAX_TASK_COUNT > 0)
            {
                // Details in these statuses count as finished. Every other status counts toward
                // the cap.
                var invCountStatus = new List<int>()
                    { InvCountStatus.Recounted, InvCountStatus.Counted, InvCountStatus.Confirmed, InvCountStatus.Closed };
                var query = _repo
                    .GetQueryableByQuery<inv_count_detail>(
                        p => p.TASK_ASSIGN_RULE_ID == _taskAssignRuleId && !invCountStatus.Contains(p.INVCOUNT_STATUS_SC),
                        false);
                if (_hasTaskAssignRule)
                {
                    // When _hasTaskAssignRule is true, only details assigned to the current user
                    // count toward the cap.
                    query = query.Where(p => p.ASSIGN_BY == LoginUser.UserID);
                }

                var taskCounts = query.Select(n => new { n.INVCOUNT_TASK_ID, n.INVCOUNT_ID }).Distinct().ToList();
                var countIds = taskCounts.Select(n => n.INVCOUNT_ID).Distinct().ToList();
                var openCountIds = _repo.GetQueryableByQuery<inv_count>(
                    p => countIds.Contains(p.INVCOUNT_ID) && p.INVCOUNT_STATUS_SC != InvCountStatus.Closed,
                    false).Select(p => p.INVCOUNT_ID).ToList();
                // Only tasks whose parent count is not Closed are counted. The tasks about to be
                // assigned are not included, so a cap of 3 with open tasks A, B and C already
                // throws.
                var taskIds = taskCounts.Where(n => openCountIds.Contains(n.INVCOUNT_ID)).Select(n => n.INVCOUNT_TASK_ID).Distinct().ToList();
                if (taskIds.Count >= taskRule.MAX_TASK_COUNT)
                {
                    throw new BusinessException(C.R("CustomsDeclaration_000093!"));
                }
            }
        }

        private void AssignInvCountTask()
        {
            foreach (var task in _canInvCountTaskDatas)
            {
                // Every loaded detail row gets the same user, timestamp and rule id. The updates
                // are committed together once the loop ends.
                task.ASSIGN_BY = LoginUser.UserID;
                task.ASSIGN_DATE = DateTime.Now;
                task.TASK_ASSIGN_RULE_ID = _taskAssignRuleId;
                _repo.Update(task);
            }

            _unitofWork.Commit(true);
        }


        public QueryModel BuildConditionItems<T>(T obj, List<string> ignoreFields = null,
            bool includeEmptyString = true,
            QueryMethod method = QueryMethod.Equal,
            params string[] fields) where T : class
        {
            // A null object yields a model whose Items were never set, not an empty list.
            if (obj == null) return new QueryModel();
            var conditionItems = new List<ConditionItem>();
            var properties = typeof(T).GetProperties();
            if (fields != null && fields.Length > 0)
            {
                // With explicit field names, the condition order follows the fields array, and
                // names matching no property are skipped.
                properties = properties.Where(w => fields.Contains(w.Name)).ToArray();
            }
            else
            {
                // Without explicit names, all public properties are used in reflection order.
                fields = properties.Select(n => n.Name).ToArray();
            }

            foreach (var field in fields)
            {
                var item = properties.FirstOrDefault(n => n.Name == field);
                if (item == null) continue;
                if ((ignoreFields != null && ignoreFields.Contains(item.Name))) continue;
                var value = item.GetValue(obj);
                if (value == null) continue;
                // For example, with includeEmptyString false, {Name="", Code="A", Id=null}
                // produces only the condition Code = A. Nulls are always dropped.
                if (!includeEmptyString && item.PropertyType.IsString() && string.IsNullOrEmpty(Convert.ToString(value))) continue;
                // Every condition uses the same comparison method passed in by the caller.
                conditionItems.Add(new ConditionItem()
                {
                    Field = item.Name,
                    Method = method,
                    Value = value
                });
            }

            return new QueryModel { Items = conditionItems };
        }


        /// <summary>
        /// 触信出入库单紧急单
        /// </summary>
        /// <param name="orderId">出入库单号</param>
        public void TriggerRecieptEmergencyFlag(string orderId)
        {
            // Only one detail row for the receipt is fetched. If none exists, nothing is filled or
            // committed.
            var dbOrder = _repo.Get<receipt_detail>(p => p.RECEIPT_ID == orderId, false);
            if (dbOrder != null)
            {
                new BaseService().AutoFillModelData(dbOrder);
                _unitofWork.Commit(true);
            }
        }

        public void TriggerShippingOrderEmergencyFlag(string orderId)
        {
            var dbOrder = _repo.Get<shipping_order_detail>(p => p.SHIPPING_ORDER_ID == orderId, false);
            if (dbOrder != null)
            {
                // The matched shipping detail row goes through BaseService auto-fill, and the
                // change is saved by an immediate commit.
                new BaseService().AutoFillModelData(dbOrder);
                _unitofWork.Commit(true);
            }
        }
    }
}
