/*
 * Generates follow-up carry tasks for one device interactive task from a multipoint carry rule.
 * Init registers the task id with the task cache and stores the operation. Execute then resolves
 * the carry rule through the task's equipment and module. It stops unless the task has no carry
 * link yet and the rule's generate time equals that operation. It keeps the rule details whose
 * order constraint matches the task and queues one new task per detail, each with copies of every
 * source detail line. The new ids and the rule id are then set on the source task, and Task,
 * details and rule are read from the two caches on every access.
 */
using Autofac;
using AutoMapper;
using Newtonsoft.Json;
using Panda.DynamicWebApi;
using Quantum.Framework;
using Quantum.Framework.Core.Service;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Commands.Tag;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Common.ApiObj;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.QueryParms;
using SCM.WMS7.DTO.ViewModel;
using SCM.WMS7.DTO.ViewModel.FeedBack.Carry;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask;
using SCM.WMS7.Service.Common.Device;
using SCM.WMS7.Service.Common.DynamicReport;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Helper;
using SCM.WMS7.Service.Common.InterfaceTask;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.WorkShop;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Device;
using SCM.WMS7.Service.IService.InterfaceTask;
using SCM.WMS7.Service.IService.Log;
using SCM.WMS7.Service.IService.Sku;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask
{
    public partial class CarryDeviceInteractiveTask
    {
        /// <summary>
        /// All services come from the work context in the constructor; unitOfWork receives the
        /// inserts, while repo is only used for reads here.
        /// </summary>
        IWmsWorkContext unity;
        UnitOfWorkWrap<scmwmsContext> unitOfWork;
        CrudRepositoryBase repo;
        CacheCarryRuleRelatedData ruleRelatedData;
        CacheDeviceTaskRelatedData taskRelatedData;

        IConstraintService constraintService;

        NextNumGenService nextNumGenService;

        BaseService baseService;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CarryDeviceInteractiveTask(IWmsWorkContext unity)
        {
            this.unity = unity;
            unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            repo = unity.Resolve<CrudRepositoryBase>();
            ruleRelatedData = unity.Resolve<CacheCarryRuleRelatedData>();
            taskRelatedData = unity.Resolve<CacheDeviceTaskRelatedData>();
            constraintService = unity.Resolve<IConstraintService>();
            nextNumGenService = unity.Resolve<NextNumGenService>();
            baseService = unity.Resolve<BaseService>();
        }

        /// <summary>
        /// Each access reads the cache again; Task and TaskDetails depend on Init having registered
        /// the id, Rule and RuleDetails on Execute registering the rule id.
        /// </summary>
        device_interactive_task Task => taskRelatedData.GetOrder();
        List<device_interactive_task_detail> TaskDetails => taskRelatedData.GetDetails();
        multipoint_carry_rule Rule => ruleRelatedData.GetOrder();
        List<multipoint_carry_rule_detail> RuleDetails => ruleRelatedData.GetDetails();

        string taskId;
        string operate;
        /// <summary>
        /// Must run before Execute: it registers the id that Task and TaskDetails read, and operate
        /// is later compared with the rule's GENERATE_TIME.
        /// </summary>
        public void Init(string taskId, string operate)
        {
            this.taskId = taskId;
            this.operate = operate;
            taskRelatedData.Register(taskId);
        }

        public void Execute()
        {
            // Checked first because GetCarryRuleId reads Task.DEVICE_TYPE, which needs an existing
            // task.
            CheckTaskExist();
            // The rule id can be null when the task has no device type or no matching rule line;
            // IsNeedGenerate tests Rule for null before using it.
            ruleRelatedData.Register(GetCarryRuleId());
            ruleRelatedData.SetActiveOnly();
            if (!IsNeedGenerate()) return;
            var matchRuleDetails = MatchRuleDetails();
            // No matched detail means no new tasks, and the source task gets no carry link.
            if (!matchRuleDetails.Any()) return;
            var taskIds = CreateTasks(matchRuleDetails);
            BindCarryInfo(taskIds);
        }

        /// <summary>
        /// A non-empty CARRY_TASK_ID means tasks were already bound, so generation happens at most
        /// once per task; GENERATE_TIME must equal the operation given to Init with an exact string
        /// comparison.
        /// </summary>
        bool IsNeedGenerate() => string.IsNullOrEmpty(Task.CARRY_TASK_ID) && Rule is not null && Rule.GENERATE_TIME == operate;
        /// <summary>
        /// One new task per matched rule detail, in rule-detail order, with equipment rules loaded
        /// once for all details. Example: two matched details and a source task with three detail
        /// lines give two tasks and six detail lines. Inserts are queued on the unit of work; no
        /// save is called here.
        /// </summary>
        List<string> CreateTasks(List<multipoint_carry_rule_detail> ruleDetails)
        {
            var taskIds = new List<string>();
            var deviceTaskRuleDict = GetEquipTaskRules(ruleDetails);
            foreach (var ruleDetail in ruleDetails)
            {
                var newTask = GenerateTask(ruleDetail, deviceTaskRuleDict.GetValueOrDefault(ruleDetail.EQUIPMENT_CODE));
                var newTaskDetails = GenerateTaskDetails(ruleDetail, newTask);
                unitOfWork.Insert(newTask);
                unitOfWork.Insert(newTaskDetails);
                taskIds.Add(newTask.DEVICE_INTERACTIVE_TASK_ID);
            }
            return taskIds;
        }

        /// <summary>
        /// Only the first six new ids are joined with commas, e.g. eight created tasks leave the
        /// last two out of CARRY_TASK_ID. Both fields are set on the object the task cache returns,
        /// without a save call here.
        /// </summary>
        void BindCarryInfo(List<string> taskIds)
        {
            Task.CARRY_TASK_ID = string.Join(",", taskIds.Take(6));
            Task.CARRY_RULE_ID = Rule.CARRY_RULE_ID;
        }

        /// <summary>
        /// The new task inherits module, type, data source, order and transaction from the original
        /// task, while the device task type and equipment come from the rule detail. It always
        /// starts in the Created status.
        /// </summary>
        /// <summary>
        /// For each equipment code of the rule details: the equipment's device task rule line for
        /// this task's module (as GetCarryRuleId resolves it); codes without one are left out.
        /// </summary>
        Dictionary<string, device_task_rule_detail> GetEquipTaskRules(List<multipoint_carry_rule_detail> ruleDetails)
        {
            // Blank codes are dropped and duplicates collapsed; with none left no query runs, and
            // every lookup in CreateTasks then yields null.
            var codes = ruleDetails.Select(n => n.EQUIPMENT_CODE).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
            var result = new Dictionary<string, device_task_rule_detail>();
            if (codes.Count == 0) return result;
            var equipments = repo.GetByQuery<equipment_management>(x => codes.Contains(x.EQUIPMENT_CODE), isNoTracking: true);
            var taskRuleIds = equipments.Select(n => n.DEVICE_TASK_RULE_ID).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
            // Only rule lines for the source task's module count, the same filter GetCarryRuleId
            // uses.
            var taskRules = repo.GetByQuery<device_task_rule_detail>(x => taskRuleIds.Contains(x.DEVICE_TASK_RULE_ID) && x.MODULE == Task.MODULE, isNoTracking: true);
            foreach (var equipment in equipments)
            {
                var taskRule = taskRules.FirstOrDefault(n => n.DEVICE_TASK_RULE_ID == equipment.DEVICE_TASK_RULE_ID);
                // When several rule lines share a rule id the first returned is used, and a code
                // found on more than one equipment keeps the first equipment's line.
                if (taskRule != null && !result.ContainsKey(equipment.EQUIPMENT_CODE))
                {
                    result.Add(equipment.EQUIPMENT_CODE, taskRule);
                }
            }
            return result;
        }

        device_interactive_task GenerateTask(multipoint_carry_rule_detail ruleDetail, device_task_rule_detail taskRule)
        {
            // The id comes from the number generator for device interactive tasks, scoped by the
            // warehouse CommonMethod.GetWh returns.
            var task = new device_interactive_task()
            {
                DEVICE_INTERACTIVE_TASK_ID = nextNumGenService.GenNextNumStr(NextNumGenService.DEVICE_INTERACTIVE_TASK, CommonMethod.GetWh(unity)),
                EXECUTE_STATUS = DeviceExcuteStatus.Created.Ordinal(),
                MODULE = Task.MODULE,
                TASK_TYPE = Task.TASK_TYPE,
                DATE_SOURCE = Task.DATE_SOURCE,
                ORDER_ID = Task.ORDER_ID,
                TRANSACTION_ID = Task.TRANSACTION_ID,
                DEVICE_TASK_TYPE = ruleDetail.DEVICE_TASK_TYPE,
                EQUIPMENT_TYPE = ruleDetail.EQUIPMENT_CODE,
            };
            // A null taskRule (no equipment, no DEVICE_TASK_RULE_ID, or no line for the module)
            // leaves push, issue and execute modes at their defaults.
            if (taskRule is not null)
            {
                task.TASK_PUSH_MODE = taskRule.TASK_PUSH_MODE;
                task.TASK_ISSUED_MODE = taskRule.TASK_ISSUED_MODE;
                task.TASK_EXECUTE_MODE = taskRule.TASK_EXECUTE_MODE;
            }
            baseService.AutoFillModelData(task);
            return task;
        }
        /// <summary>
        /// Copies every detail line of the source task; each copy gets a new GUID, the new task's
        /// id and Created status. An empty source detail list gives a task with no lines.
        /// </summary>
        List<device_interactive_task_detail> GenerateTaskDetails(multipoint_carry_rule_detail ruleDetail, device_interactive_task task)
        {
            var taskDetails = new List<device_interactive_task_detail>();
            foreach (var item in TaskDetails)
            {
                var currTaskDetail = WmsAutoMapper.Mapper.Map<device_interactive_task_detail>(item);
                currTaskDetail.GUID = CommonMethod.GenerateGUID();
                currTaskDetail.DEVICE_INTERACTIVE_TASK_ID = task.DEVICE_INTERACTIVE_TASK_ID;
                currTaskDetail.EXECUTE_STATUS = DeviceExcuteStatus.Created.Ordinal();
                // Both locations are worked out from the source line, so a rule reading LOC from
                // the detail sees the original value.
                currTaskDetail.LOC = CalcFromLoc(ruleDetail, item);
                currTaskDetail.TO_LOC = CalcToLoc(ruleDetail, item);
                baseService.AutoFillModelData(currTaskDetail);
                taskDetails.Add(currTaskDetail);
            }
            return taskDetails;
        }
        /// <summary>
        /// Fixed takes the rule's fixed start value, StockField reads a field of the task or
        /// detail, and any other type yields nothing. An empty result keeps the source line's LOC,
        /// e.g. Fixed with an empty FIXED_START_BIT_VALUE still returns the original LOC.
        /// </summary>
        string CalcFromLoc(multipoint_carry_rule_detail ruleDetail, device_interactive_task_detail taskDetail)
        {
            var locationValue = string.Empty;
            if (ruleDetail.START_BIT_TYPE == CarryLocCalcMode.Fixed.OrdinalCode())
            {
                locationValue = ruleDetail.FIXED_START_BIT_VALUE;
            }
            else if (ruleDetail.START_BIT_TYPE == CarryLocCalcMode.StockField.OrdinalCode())
            {
                locationValue = CalcLocByTaskField(ruleDetail.START_BIT_TABLE, ruleDetail.START_BIT_FIELD, taskDetail);
            }
            return string.IsNullOrEmpty(locationValue) ? taskDetail.LOC : locationValue;
        }
        /// <summary>
        /// Same rules as CalcFromLoc with the destination settings, falling back to the source
        /// line's TO_LOC.
        /// </summary>
        string CalcToLoc(multipoint_carry_rule_detail ruleDetail, device_interactive_task_detail taskDetail)
        {
            var locationValue = string.Empty;
            if (ruleDetail.DEST_BIT_TYPE == CarryLocCalcMode.Fixed.OrdinalCode())
            {
                locationValue = ruleDetail.FIXED_DEST_BIT_VALUE;
            }
            else if (ruleDetail.DEST_BIT_TYPE == CarryLocCalcMode.StockField.OrdinalCode())
            {
                locationValue = CalcLocByTaskField(ruleDetail.DEST_BIT_TABLE, ruleDetail.DEST_BIT_FIELD, taskDetail);
            }
            return string.IsNullOrEmpty(locationValue) ? taskDetail.TO_LOC : locationValue;
        }
        /// <summary>
        /// Table names match the entity type names case-insensitively, so "DEVICE_INTERACTIVE_TASK"
        /// reads from the source task and the detail name reads from the line. Any other table, or
        /// a blank table or field, returns empty, which the callers turn into the original
        /// location.
        /// </summary>
        string CalcLocByTaskField(string table, string field, device_interactive_task_detail taskDetail)
        {
            if (string.IsNullOrEmpty(table) || string.IsNullOrEmpty(field))
            {
                return string.Empty;
            }
            if (table.Equals(nameof(device_interactive_task), StringComparison.OrdinalIgnoreCase))
            {
                return CommonMethod.GetValue(Task, field);
            }
            else if (table.Equals(nameof(device_interactive_task_detail), StringComparison.OrdinalIgnoreCase))
            {
                return CommonMethod.GetValue(taskDetail, field);
            }
            return string.Empty;
        }

        /// <summary>
        /// The source task's DEVICE_TYPE is used as an equipment code; that equipment's
        /// DEVICE_TASK_RULE_ID plus the task's module select the rule line whose CARRY_RULE_ID is
        /// returned. Null when the device type is empty or no line is found.
        /// </summary>
        string GetCarryRuleId()
        {
            if (string.IsNullOrEmpty(Task.DEVICE_TYPE)) return null;
            var taskRuleId = repo.Get<equipment_management>(x => x.EQUIPMENT_CODE == Task.DEVICE_TYPE)?.DEVICE_TASK_RULE_ID;
            return repo.Get<device_task_rule_detail>(x => x.DEVICE_TASK_RULE_ID == taskRuleId && x.MODULE == Task.MODULE)?.CARRY_RULE_ID;
        }

        List<multipoint_carry_rule_detail> MatchRuleDetails()
        {
            // The task is wrapped in a one-element list so each constraint can run as an in-memory
            // query against it.
            var tasks = new List<device_interactive_task>() { Task };
            var tempRuleDetails = new List<multipoint_carry_rule_detail>();
            foreach (var item in RuleDetails)
            {
                if (!IsMatchTask(item, tasks)) continue;
                tempRuleDetails.Add(item);
            }
            return tempRuleDetails;
        }
        bool IsMatchTask(multipoint_carry_rule_detail ruleDetail, List<device_interactive_task> tasks)
        {
            // A rule detail without constraint lines matches every task; with lines, they become a
            // dynamic search expression and the detail matches when the task passes it.
            var constraintDetails = constraintService.GetDetailsById(ruleDetail.ORDER_CONSTRAINT_ID);
            if (constraintDetails.Any())
            {
                var query = constraintDetails.ToRuleSetValue().ToSearchQuery();
                return tasks.AsQueryable().Where(query).Any();
            }
            return true;
        }
        void CheckTaskExist()
        {
            // Throws a business exception with a localized message naming the missing task id.
            if (Task is null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R($"任务{taskId}不存在或已被删除"));
            }
        }
    }

}
