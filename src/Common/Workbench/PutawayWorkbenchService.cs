/*
 * Drives the putaway workbench for receipts: it selects receipts from the v_receipt_list view by
 * building QueryModel condition lists, and moves a receipt's workbench execution status through
 * Processing, Exception and CompleteWorkbench. SetOrderId must run before the per-order members,
 * because it binds receiptService to the receipt and registers it in relatedData, which GetUdf,
 * GetOrderWorkbench and RemoveWorkbenchFlag read. The status-filtered queries share
 * BuildCommonConditions with the waiting-enqueue query. How they treat blank status values depends
 * on the IsIncludeNotInEnqueueTask flag, which GetTasks switches on for the instance. Task lists
 * are returned as receipt entities loaded by the ids found in the view.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Options;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using System;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Workbench
{
    public class PutawayWorkbenchService : WorkbenchServiceBase, IPutawayWorkbenchService
    {
        private IReceiptService receiptService;
        /// <summary>
        /// Per-receipt cache that holds the receipt last passed to Register, so both SetOrderId and
        /// GetSkuIds change which order the other members see.
        /// </summary>
        private CacheReceiptRelatedData relatedData;
        public PutawayWorkbenchService(IReceiptService receiptService, WMSCrudRepository repo, CacheReceiptRelatedData relatedData, BaseService fillService, CacheEquipmentManagementData equipmentManagementData) 
            : base(repo, fillService, equipmentManagementData)
        {
            this.receiptService = receiptService;
            this.relatedData = relatedData;
        }

        protected override Module Module => Module.Receipt;

        public override string TypeDescription => "入库单";

        /// <summary>
        /// Read from receiptService, so it reflects the id last given to SetOrderId.
        /// </summary>
        protected override string OrderId => receiptService.ReceiptId;

        public override string OrderStatusField => "RECEIPT_STATUS_SC";

        public override string OrderIdField => "RECEIPT_ID";

        public override List<string> GetWaitingEnqueueOrderIds()
        {
            QueryModel model = this.BuildWaitingEnqueueConditions();
            List<string> data = repo.GetQueryableByQuery<v_receipt_list>().Where(model)
                .Select(n => n.RECEIPT_ID).ToList();
            return data;
        }

        /// <summary>
        /// 获取所有的上架作业台处理作业
        /// </summary>
        /// <returns></returns>
        public List<v_receipt_list> GetAll(params PutawayWorkbenchStatus[] status)
        {
            // Loads every receipt that passes the processing filter, then hands Sort a weight per
            // status code: Processing 4, ReturnLocation 3, Waiting 2, Exception 1. ReturnLocation
            // is keyed by a WorkbenchStatus code, not a PutawayWorkbenchStatus one.
            return Sort(repo.GetQueryableByQuery<v_receipt_list>().Where(BuildProcessingConditions(status)).ToList(),
                    new Dictionary<string, int>
                    {
                        [PutawayWorkbenchStatus.Processing.OrdinalCode()] = 4,
                        [WorkbenchStatus.ReturnLocation.OrdinalCode()] = 3,
                        [PutawayWorkbenchStatus.Waiting.OrdinalCode()] = 2,
                        [PutawayWorkbenchStatus.Exception.OrdinalCode()] = 1
                    }, null);
        }

        /// <summary>
        /// 获取平面图块的货物历史明细
        /// </summary>
        /// <param name="locGroup"></param>
        /// <param name="locConditions"></param>
        /// <returns></returns>
        public List<receipt_detail_history> GetDetailHistories(string locGroup, QueryModel locConditions = null)
        {
            // Each empty step returns an empty list early, so no query is run with an empty id
            // list.
            if (string.IsNullOrEmpty(locGroup))
            {
                return new List<receipt_detail_history>();
            }
            //查询处理中和任务执行中的入库单
            var statusConditions = this.BuildProcessingConditions();
            // Uses the same processing filter as GetAll with no sub-status restriction, so the
            // result depends on IsIncludeNotInEnqueueTask.
            List<string> receiptIds = repo.GetQueryableByQuery<v_receipt_list>().Where(statusConditions)
                .Select(n => n.RECEIPT_ID)
                .ToList();
            if (receiptIds.Count == 0)
            {
                return new List<receipt_detail_history>();
            }
            //根据作业台库位分组查询具体库位
            var locQuery = repo.GetQueryableByQuery<location>(n => n.LOC_GROUP == locGroup);
            if (locConditions != null)
            {
                // The optional extra filter only narrows the locations inside the given group.
                locQuery = locQuery.Where(locConditions);
            }
            List<string> locIds = locQuery.Select(n => n.LOC).ToList();
            if (locIds.Count == 0)
            {
                return new List<receipt_detail_history>();
            }
            //根据单号和库位查询入库历史信息
            var data = repo.GetQueryableByQuery<receipt_detail_history>(
                n => receiptIds.Contains(n.RECEIPT_ID) && locIds.Contains(n.LOC))
                .ToList();
            return data;
        }

        protected override QueryModel BuildWaitingEnqueueConditions()
        {
            // Starts from the base conditions, then appends the common ones, receipt status
            // PartReceived or Received, and putaway status not Complete. For example, a fully
            // received receipt whose putaway is Complete is left out.
            QueryModel model = base.BuildWaitingEnqueueConditions();
            //添加公用的查询条件
            var commonConditions = BuildCommonConditions();
            model.Items.AddRange(commonConditions.Items);
            //添加收货状态的筛选条件
            model.Items.Add(new ConditionItem
            {
                Field = OrderStatusField,
                Method = QueryMethod.InArray,
                Value = new int[] { ReceiptStatus.PartReceived, ReceiptStatus.Received }
            });
            //添加上架状态的筛选条件
            model.Items.Add(new ConditionItem
            {
                Field = "PT_STATUS_SC",
                Method = QueryMethod.NotEqual,
                Value = PutawayStatus.Complete
            });
            return model;
        }

        /// <summary>
        /// 构建处理中的上架作业条件
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        private QueryModel BuildProcessingConditions(PutawayWorkbenchStatus[] status = null)
        {
            QueryModel model = BuildCommonConditions();
            //添加作业状态的筛选条件
            model.Items.Add(new ConditionItem
            {
                Field = StatusField.Name,
                Method = QueryMethod.NotEqual,
                Value = PutawayWorkbenchStatus.CompleteWorkbench.OrdinalCode()
            });
            //添加是否包含未加入过队列的任务
            if (IsIncludeNotInEnqueueTask)
            {
                // The two items carry separate OrGroup keys, one with no Value and one with an
                // empty string, so the query can cover an unset status field. The else branch adds
                // the same pair as NotEqual instead.
                model.Items.Add(new ConditionItem
                {
                    Field = StatusField.Name,
                    OrGroup = StatusField.Name + ",1"
                });
                model.Items.Add(new ConditionItem
                {
                    Field = StatusField.Name,
                    Value = string.Empty,
                    OrGroup = StatusField.Name + ",2"
                });
            }
            else
            {
                model.Items.Add(new ConditionItem
                {
                    Field = StatusField.Name,
                    Method = QueryMethod.NotEqual
                });
                model.Items.Add(new ConditionItem
                {
                    Field = StatusField.Name,
                    Method = QueryMethod.NotEqual,
                    Value = string.Empty
                });
            }

            //添加子状态的筛选条件
            if (!status.IsEmpty())
            {
                // Added only for a non-empty status list. For example, [Processing, Exception]
                // restricts the status field to those two codes, on top of the
                // not-CompleteWorkbench rule.
                model.Items.Add(new ConditionItem
                {
                    Field = StatusField.Name,
                    Method = QueryMethod.InArray,
                    Value = status.Select(n => n.OrdinalCode()).ToArray()
                });
            }
            return model;
        }

        public override void SetOrderId(string orderId)
        {
            // Register runs only after Init and CheckExist have returned, so the cache is bound
            // only to a receipt that passed the existence check.
            receiptService.Init(orderId);
            receiptService.CheckExist();
            relatedData.Register(orderId);
        }

        protected override Type GetUdfType()
        {
            return typeof(receipt_udf);
        }

        protected override object GetUdf()
        {
            return relatedData.GetUdf();
        }

        protected override string GetOrderWorkbench()
        {
            return relatedData.GetOrder().WORKBENCH;
        }

        protected override string GetStatusDescription()
        {
            var code = GetStatus();
            // Tries the putaway-specific enum first and falls back to the generic WorkbenchStatus,
            // which covers codes such as ReturnLocation. It yields null if neither matches.
            return code.ToCodeEnum<PutawayWorkbenchStatus>()?.GetDescription() ?? code.ToCodeEnum<WorkbenchStatus>()?.GetDescription();
        }

        protected override void RemoveWorkbenchFlag()
        {
            // Changes the cached order and udf objects only; nothing here saves them.
            relatedData.GetOrder().WORKBENCH = null;
            fillService.AutoFillModelData(relatedData.GetUdf());
        }

        public void PartReturnLocation(string locGroup)
        {
            this.CheckExist();
            this.CheckMatchWorkbench();
            // After the order checks, an empty location group or an already completed job leaves
            // the status untouched. Any other status becomes Exception, which Complete later
            // accepts.
            if (string.IsNullOrEmpty(locGroup))
            {
                return;
            }
            if (GetStatus() == PutawayWorkbenchStatus.CompleteWorkbench.OrdinalCode())
            {
                return;
            }
            var status = PutawayWorkbenchStatus.Exception.OrdinalCode();
            SetStatus(status);
        }

        public void Complete()
        {
            this.CheckExist();
            this.CheckMatchWorkbench();
            this.CheckCanCompleteReturnLocation();
            // CompleteWorkbench is the status that BuildProcessingConditions excludes, so the
            // receipt drops out of the workbench lists.
            SetStatus(PutawayWorkbenchStatus.CompleteWorkbench.OrdinalCode());
        }

        /// <summary>
        /// Completing is allowed while the job is being processed, or after a partial return to
        /// location marked it Exception.
        /// </summary>
        private void CheckCanCompleteReturnLocation()
        {
            this.CheckStatus(PutawayWorkbenchStatus.Processing, PutawayWorkbenchStatus.Exception);
        }

        /// <summary>
        /// 检查作业执行状态
        /// </summary>
        /// <param name="validStatus"></param>
        protected void CheckStatus(params PutawayWorkbenchStatus[] validStatus)
        {
            // A code that is not a PutawayWorkbenchStatus converts to null and is rejected like a
            // disallowed one.
            var status = (this.GetStatus()).ToCodeEnum<PutawayWorkbenchStatus>();
            if (status == null || status.Value.IsNotIn(validStatus))
            {
                // The message gives the type, the order id, the current status description and the
                // allowed descriptions joined by commas.
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]不是{4}"), C.R(this.TypeDescription), this.OrderId,
                    C.R("执行状态"), this.GetStatusDescription(), validStatus.Select(n => n.GetDescription()).Plain(",")));
            }
        }

        public override WorkbenchOptions InitOptions(equipment_management equ)
        {
            // With no config for the equipment code, StatusField ends up null.
            var data = equipmentManagementData.GetPutawayWorkBenchConfig(equ.EQUIPMENT_CODE);
            return new WorkbenchOptions
            {
                StatusField = data?.EXECUTE_STATUS_TAG,
            };
        }

        public override List<string> GetOrderIds(List<IWorkbenchTaskData> workbenchTaskDatas)
        {
            // Every item must be a receipt; any other IWorkbenchTaskData throws
            // InvalidCastException.
            return workbenchTaskDatas.Select(n => ((receipt)n).RECEIPT_ID).ToList();
        }

        public override List<string> GetSkuIds(List<string> receiptIds)
        {
            // Each id is registered before its SKUs are read, so the cache ends on the last id.
            // For example, R1 with SKUs A,B and R2 with B,C give A,B,C. A single id skips
            // Distinct.
            if (receiptIds.Count == 1)
            {
                relatedData.Register(receiptIds.First());
                return relatedData.GetSkuIds();
            }
            return receiptIds.SelectMany(n =>
            {
                relatedData.Register(n);
                return relatedData.GetSkuIds();
            }).Distinct().ToList();
        }

        public override List<IWorkbenchTaskData> SearchTasks(QueryModel orderQuery, PageInfo pageInfo)
        {
            // Paging and filtering come from the caller; rows found in the view are then reloaded
            // as receipt entities.
            SearchParameters searchParameters = new SearchParameters();
            searchParameters.QueryModel = orderQuery;
            searchParameters.PageInfo = pageInfo;
            //查询任务数据
            var data = repo.Search<v_receipt_list>(searchParameters).ToList();
            return GetTaskDatas(data);
        }

        public override List<IWorkbenchTaskData> GetTasks(params WorkbenchStatus[] status)
        {
            // Sets the flag on the instance, so later processing queries such as
            // GetDetailHistories also keep this setting.
            IsIncludeNotInEnqueueTask = true;
            // Maps by ordinal. A C# enum cast never throws, so a WorkbenchStatus ordinal without a
            // matching PutawayWorkbenchStatus member yields an undefined value.
            var data = this.GetAll(status.Select(n => (PutawayWorkbenchStatus)n.Ordinal()).ToArray());
            return GetTaskDatas(data);
        }

        private List<IWorkbenchTaskData> GetTaskDatas(List<v_receipt_list> vreceipts)
        {
            // An empty input skips the database lookup.
            if (vreceipts.Count == 0)
            {
                return new List<IWorkbenchTaskData>();
            }
            List<string> receiptIds = vreceipts.Select(n => n.RECEIPT_ID).ToList();
            return repo.GetByQuery<receipt>(n => receiptIds.Contains(n.RECEIPT_ID), true, false).Cast<IWorkbenchTaskData>().ToList();
        }
    }
}
