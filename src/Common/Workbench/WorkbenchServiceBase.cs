/*
 * Holds the shared state and status rules for one workbench and the order it works on. Init sets
 * the workbench, either as a given entity or by looking it up by code, and a subclass's SetOrderId
 * selects the order. Enqueue, Pending, Restart and Delete then move that order through a status
 * code stored in a string udf property. Each transition checks the workbench and order, reads the
 * current status, rejects it unless it is an allowed state, then writes the new code and updates
 * the udf through the repository. Subclasses supply the order, udf, module, descriptions and query
 * hooks.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Options;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Module = SCM.WMS7.DTO.Enum.Module;

namespace SCM.WMS7.Service.Common.Workbench
{
    public abstract class WorkbenchServiceBase : IWorkbenchService
    {
        protected WMSCrudRepository repo;
        protected BaseService aily;
        /// <summary>
        /// A read-only alias of aily, so both names reach the same object.
        /// </summary>
        protected BaseService fillService => aily;

        public abstract string TypeDescription { get; }
        protected abstract string OrderId { get; }
        protected abstract Module Module { get; }

        public abstract string OrderStatusField { get; }
        public abstract string OrderIdField { get; }

        public abstract List<string> GetWaitingEnqueueOrderIds();
        public abstract void SetOrderId(string orderId);
        protected abstract object GetUdf();
        protected abstract Type GetUdfType();
        protected abstract string GetStatusDescription();

        protected equipment_management workbench;

        /// <summary>
        /// Null until SetOptions runs; the Options getter substitutes a default instance.
        /// </summary>
        private WorkbenchOptions options;
        /// <summary>
        /// Cached on first use of StatusField. If SetOptions runs after that, the cached property
        /// is kept, so options must be set before any status access.
        /// </summary>
        private PropertyInfo statusField;

        protected CacheEquipmentManagementData equipmentManagementData;

        public abstract WorkbenchOptions InitOptions(equipment_management equ);

        protected WorkbenchServiceBase(WMSCrudRepository repo, BaseService fillService, CacheEquipmentManagementData equipmentManagementData)
        {
            this.repo = repo;
            this.aily = fillService;
            this.equipmentManagementData = equipmentManagementData;
        }

        public string Id { get; private set; }

        protected WorkbenchOptions Options
        {
            get
            {
                if (options == null)
                {
                    // Created once and kept, so later reads see the same default object until
                    // SetOptions replaces it.
                    options = new WorkbenchOptions();
                }
                return options;
            }
        }

        protected PropertyInfo StatusField
        {
            get
            {
                if (statusField == null)
                {
                    // The property is looked up by name on the subclass's udf type; by default
                    // GetProperty matches the name case-sensitively.
                    statusField = GetUdfType().GetProperty(Options.StatusField);
                    // Throws BusinessException when the property is missing, has no "UDF" in its
                    // name, or is not a string.
                    CheckStatusFieldExist(statusField);
                }
                return statusField;
            }
        }

        public equipment_management Workbench
        {
            get => workbench;
            set => workbench = value;
        }

        //初始化
        public void Init(equipment_management equ)
        {
            // Reset clears the previous workbench, so re-initialising never leaves a stale entity
            // behind.
            Reset();
            Id = equ.EQUIPMENT_CODE;
            workbench = equ;
        }

        public void Init(string id)
        {
            Reset();
            Id = id;
            // The result is null for an empty id or when no row matches; CheckExist reports this
            // later rather than Init.
            workbench = GetWorkbench(Id);
        }

        private equipment_management GetWorkbench(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            // Only rows with both the given code and EQUIPMENT_TYPE "100" qualify.
            return repo.Get<equipment_management>(n => n.EQUIPMENT_CODE == id && n.EQUIPMENT_TYPE == "100");
        }

        private void Reset()
        {
            workbench = null;
        }

        protected string GetStatus()
        {
            // Convert.ToString turns a null property value into an empty string, so an unset udf
            // reads the same as a cleared one.
            return Convert.ToString(StatusField.GetValue(GetUdf()));
        }

        protected void SetStatus(string status)
        {
            var udf = GetUdf();

            StatusField.SetValue(udf, status);

            // The udf passes through aily.AutoFillModelData after the status is set and before
            // repo.Update writes it.
            aily.AutoFillModelData(udf);

            repo.Update(udf);
        }

        public void SetOptions(WorkbenchOptions options)
        {
            this.options = options;
        }

        protected bool IsIncludeNotInEnqueueTask { get; set; } = false;

        private void ClearStatus()
        {
            // An empty status is the only value CheckCanEnqueue accepts, and one of the states
            // BuildWaitingEnqueueConditions searches for.
            SetStatus(string.Empty);
        }

        public void Enqueue()
        {
            // CheckExist runs first, so the later checks never read a null workbench.
            CheckExist();
            CheckMatchWorkbench();
            // The equipment type and module checks run only on Enqueue; the other transitions
            // check existence and the order match alone.
            CheckEquipmentIsWorkbench();
            CheckWorkbenchMatchModule();
            string status = GetStatus();
            CheckCanEnqueue(status);
            SetStatus(WorkbenchStatus.Enqueue.OrdinalCode());
        }

        public void CheckExist()
        {
            if (string.IsNullOrEmpty(Id))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("WORKBENCH")));
            }
            if (workbench == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("WORKBENCH"), Id));
            }
        }

        protected void CheckMatchWorkbench()
        {
            // Compares the workbench's code with the workbench recorded on the current order,
            // which the subclass returns.
            if (workbench.EQUIPMENT_CODE != GetOrderWorkbench())
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]和操作[{4}]不匹配"), C.R(TypeDescription), OrderId, C.R("WORKBENCH"), GetOrderWorkbench(), Id));
            }
        }

        private void CheckEquipmentIsWorkbench()
        {
            if (workbench.EQUIPMENT_TYPE != "100")
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}必须是工作站"), C.R("EQUIPMENT_CODE"), workbench.EQUIPMENT_CODE, C.R("EQUIPMENT_TYPE")));
            }
        }

        private void CheckWorkbenchMatchModule()
        {
            // MODULE is split on commas and must hold an exact entry for Module.Code(). For
            // example, with "X,Y" the code "Y" passes, but with "X, Y" it fails because of the
            // space.
            if (string.IsNullOrEmpty(workbench.MODULE) || !workbench.MODULE.Split(',').Contains(Module.Code()))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}不包含{3}操作模块"), C.R("EQUIPMENT_CODE"), workbench.EQUIPMENT_CODE, C.R("MODULE"), C.R(Module.Code())));
            }
        }

        public void Pending()
        {
            CheckExist();
            CheckMatchWorkbench();
            string status = GetStatus();
            CheckCanPending(status);
            // Allowed transitions: empty to Enqueue (Enqueue), Enqueue to Pending (Pending),
            // Pending back to Enqueue (Restart), and Enqueue or Pending to empty (Delete).
            SetStatus(WorkbenchStatus.Pending.OrdinalCode());
        }

        public void Restart()
        {
            CheckExist();
            CheckMatchWorkbench();
            string status = GetStatus();
            CheckCanRestart(status);
            SetStatus(WorkbenchStatus.Enqueue.OrdinalCode());
        }

        public void Delete()
        {
            CheckExist();
            CheckMatchWorkbench();
            string status = GetStatus();
            CheckCanDelete(status);
            // The status is cleared and saved before the subclass removes its workbench flag.
            ClearStatus();
            RemoveWorkbenchFlag();
        }

        private void CheckStatusFieldExist(PropertyInfo field)
        {
            if (field == null)
            {
                throw new BusinessException(string.Format(C.R("{0}状态字段设置错误[{1}]"), C.R(TypeDescription), Options.StatusField));
            }
            // Contains is case-sensitive, so the property name must include uppercase "UDF".
            if (!field.Name.Contains("UDF"))
            {
                throw new BusinessException(string.Format(C.R("{0}状态字段设置只支持自定义字段[{1}]"), C.R(TypeDescription), Options.StatusField));
            }
            if (field.PropertyType != typeof(string))
            {
                throw new BusinessException(string.Format(C.R("{0}状态字段设置只支持字符类型自定义字段[{1}]"), C.R(TypeDescription), Options.StatusField));
            }
        }

        private void CheckCanEnqueue(string status)
        {
            if (!string.IsNullOrEmpty(status))
            {
                throw new BusinessException(string.Format(C.R("{0}[1]已进入执行队列"), C.R(TypeDescription), OrderId));
            }
        }

        private void CheckCanPending(string status)
        {
            CheckStatus(status, WorkbenchStatus.Enqueue);
        }

        private void CheckCanRestart(string status)
        {
            CheckStatus(status, WorkbenchStatus.Pending);
        }

        private void CheckCanDelete(string status)
        {
            CheckStatus(status, WorkbenchStatus.Enqueue, WorkbenchStatus.Pending);
        }

        protected void CheckStatus(string status, params WorkbenchStatus[] validStatus)
        {
            // A status whose conversion yields no value, such as a cleared one, fails just like a
            // status outside validStatus.
            WorkbenchStatus? curStatus = status.ToCodeEnum<WorkbenchStatus>();

            if (!curStatus.HasValue || curStatus.Value.IsNotIn(validStatus))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]不是{4}"),
                    C.R(TypeDescription),
                    OrderId,
                    C.R("执行状态"),
                    GetStatusDescription(),
                    validStatus.Select(n => n.GetDescription()).Plain(",")));
            }
        }

        //根据库位组（工作站）获取这个工作站的库位
        protected List<location> GetLocs(string locGroup)
        {
            return repo.GetQueryableByQuery<location>(n => n.LOC_GROUP == locGroup).ToList();
        }

        protected List<T> Sort<T>(List<T> list, Dictionary<string, int> statusSeqence, string statusField = null) where T : class
        {
            if (string.IsNullOrEmpty(statusField))
            {
                // Defaults to the configured udf status property.
                statusField = StatusField.Name;
            }
            // T needs a DateTime property named CREATED_DATE or CreatedDate; if neither exists,
            // createdDate is null and the ThenBy key throws.
            var createdDate = typeof(T).GetProperty("CREATED_DATE") ?? typeof(T).GetProperty("CreatedDate");

            // Orders by the rank statusSeqence gives each status value, then oldest created first
            // within the same rank.
            return list.Sort(statusField, statusSeqence).ThenBy(n => (DateTime)createdDate.GetValue(n)).ToList();
        }

        protected virtual QueryModel BuildWaitingEnqueueConditions()
        {
            return new QueryModel
            {
                Items =
                {
                    new ConditionItem
                    {
                        // The two items use the same status field but different OrGroup names. The
                        // second requires an empty-string status, and the first carries no Value.
                        Field=StatusField.Name,
                        OrGroup="status,1"
                    },
                    new ConditionItem
                    {
                        Field=StatusField.Name,
                        OrGroup="status,2",
                        Value=string.Empty
                    },
                }
            };
        }

        protected virtual QueryModel BuildCommonConditions()
        {
            var query = new QueryModel
            {
                Items =
                {
                    new ConditionItem { Field="WORKBENCH",Value=Id}
                }
            };
            query.Items.AddRange(BuildDateConditions());
            return query;
        }

        public List<ConditionItem> BuildDateConditions()
        {
            List<ConditionItem> result = new List<ConditionItem>();
            result.Add(new ConditionItem
            {
                Field = nameof(shipping_order.CREATED_DATE),
                Method = QueryMethod.GreaterThanOrEqual,
                Value = DateTime.Now.Date.AddDays(-6)
            });
            return result;
        }

        public List<string> GetSkuIds(List<IWorkbenchTaskData> tasks)
        {
            // The subclass first maps tasks to order ids, and the SKU ids are then fetched for
            // those orders.
            return GetSkuIds(GetOrderIds(tasks));
        }

        public string GetOrderId(IWorkbenchTaskData task)
        {
            // Wraps the single task in a list; returns null if the subclass yields no id.
            return GetOrderIds(new List<IWorkbenchTaskData> { task }).FirstOrDefault();
        }

        public abstract List<IWorkbenchTaskData> SearchTasks(QueryModel orderQuery, Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo pageInfo);
        public abstract List<IWorkbenchTaskData> GetTasks(params WorkbenchStatus[] status);
        public abstract List<string> GetOrderIds(List<IWorkbenchTaskData> workbenchTaskDatas);
        public abstract List<string> GetSkuIds(List<string> orderIds);
        protected abstract string GetOrderWorkbench();
        protected abstract void RemoveWorkbenchFlag();
    }
}
