/*
 * Collects order_change_history rows in memory for changed objects whose type is registered for
 * the notified topic and whose module is used by an active task generation rule. Each ORDER_ID
 * gets at most one row until Reset clears the list. Callers read Histories to get the collected
 * rows. The set of modules is read from task_generate_rule once per instance and then reused.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common.Subscriber.OrderChange
{
    public class OrderChangeSubscriber
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private BaseService baseService;
        private OrderChangeTypeConfig typeConfig;
        private List<order_change_history> histories;
        private List<TaskModule> taskSourceModules;

        /// <summary>
        /// A subscriber for the current work context.
        /// </summary>
        public OrderChangeSubscriber() : this(QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>())
        {
        }

        public OrderChangeSubscriber(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.baseService = new BaseService();
            this.typeConfig = new OrderChangeTypeConfig();
            Reset();
        }

        private Dictionary<Type, ModuleInfo> TypeModuleMap => typeConfig.GetTypeModuleMap();

        private Dictionary<Type, List<OrderChangeTopic>> TypeTopicMap => typeConfig.GetTypeTopicMap();

        /// <summary>
        /// Queried on first use and cached for the lifetime of this instance, so rules changed
        /// later are not seen by it.
        /// </summary>
        private List<TaskModule> TaskSourceModules => taskSourceModules ?? (taskSourceModules = GetTaskSourceModules());

        public List<order_change_history> Histories => histories;

        public void Notify(object obj, OrderChangeTopic topic)
        {
            var type = obj.GetType();
            if (IsRegisterTopic(type, topic) && IsRuleSetModule(type))
            {
                var history = BuildHistory(obj);
                // Only ORDER_ID is compared, so a second notification for the same id adds
                // nothing, even when it comes from another module.
                if (histories.Any(x => x.ORDER_ID == history.ORDER_ID))
                {
                    return;
                }
                histories.Add(history);
            }
        }

        public void Reset()
        {
            histories = new List<order_change_history>();
        }

        private bool IsRegisterTopic(Type t, OrderChangeTopic topic)
        {
            var realType = GetRealType(t);
            return TypeTopicMap.ContainsKey(realType) && TypeTopicMap[realType].Contains(topic);
        }

        private bool IsRuleSetModule(Type t)
        {
            var realType = GetRealType(t);
            return TypeModuleMap.ContainsKey(realType) && TaskSourceModules.Contains(TypeModuleMap[realType].Module);
        }

        private order_change_history BuildHistory(object obj)
        {
            // ORDER_ID comes from the module's key field read by reflection and is null when that
            // value is null; the row starts with status New and a source line count of zero.
            var type = GetRealType(obj.GetType());
            var moduleInfo = TypeModuleMap[type];
            var property = type.GetProperty(moduleInfo.KeyField);
            var history = new order_change_history
            {
                GUID = CommonMethod.GenerateGUID(),
                MODULE = moduleInfo.Module.OrdinalCode(),
                ORDER_ID = property.GetValue(obj)?.ToString(),
                SOURCE_LINE_COUNT = 0,
                STATUS = OrderChangeHistoryStatus.New.Ordinal(),
                WH_ID = CommonMethod.GetWhGid(unity)
            };
            baseService.AutoFillModelData(history);
            return history;

        }

        private Type GetRealType(Type t)
        {
            // Falls back to the direct base type, covering one level of derivation such as a
            // subclass of a mapped entity.
            return TypeModuleMap.ContainsKey(t) ? t : t.BaseType;
        }

        private List<TaskModule> GetTaskSourceModules()
        {
            // Takes the distinct DATA_SOURCE values of rules whose IS_ACTIVE is Y.
            var dataSources = repo.GetQueryableByQuery<task_generate_rule>(x => x.IS_ACTIVE == "Y", false).Select(x => x.DATA_SOURCE).Distinct().ToList();
            var taskSourceModuleMap = typeConfig.GetTaskSourceModuleMap();
            var taskModule = new List<TaskModule>();
            foreach (var source in dataSources)
            {
                // Sources that do not parse to a TaskSource, or that have no module in the config
                // map, are skipped.
                var s = source.ToEnum<TaskSource>();
                if (s != null && taskSourceModuleMap.ContainsKey(s.Value))
                {
                    taskModule.Add(taskSourceModuleMap[s.Value]);
                }
            }
            return taskModule;
        }
    }
}
