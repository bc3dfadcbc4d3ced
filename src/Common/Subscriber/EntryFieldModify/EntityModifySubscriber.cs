/*
 * Collects entity changes during a unit of work and runs their handlers later in one batch. Notify
 * resolves the entity's type, checks that the change was raised under a topic registered for that
 * type, asks the type's IEntityModify whether the entity qualifies, and queues that handler's
 * Process call with the entity. CompleteNotify then runs the queued calls in arrival order.
 * Handlers are fixed in the constructor, one per entity type.
 */
using Quantum.FrameWorkCore.Ioc.Contract;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Common.Subscriber.EntryFieldModify
{
    /// <summary>
    /// 实体变化订阅类
    /// </summary>
    public class EntityModifySubscriber
    {
        private IWmsWorkContext wmsWorkContext;

        /// <summary>
        /// Registers the entity changes of GetTopicTypeMap with their handlers; the device task
        /// handler only when a task scheduler is registered.
        /// </summary>
        public EntityModifySubscriber(IWmsWorkContext wmsWorkContext, UnitOfWork<scmwmsContext> unitOfWork)
        {
            this.wmsWorkContext = wmsWorkContext;
            // Inverts topic->types into type->topics, e.g. device_interactive_task ->
            // [DeviceInteractive0].
            this.typeTopicMap = ReverseMap(GetTopicTypeMap());
            this.notifyActions = new List<EntityModifyInfo>();
            this.notifyActionConfigs = new Dictionary<Type, IEntityModify>()
            {
                { typeof(order_change_history), new OrderChangeHistoryModify(wmsWorkContext, unitOfWork) }
            };
            // ResolveAll followed by FirstOrDefault yields null rather than failing when no
            // implementation is registered.
            var taskSchedulerGenerate = wmsWorkContext.ResolveAll<ITaskSchedulerGenerateProcessData>().FirstOrDefault();
            if (taskSchedulerGenerate != null)
            {
                this.notifyActionConfigs.Add(typeof(device_interactive_task), new DeviceInteractiveTaskModify(wmsWorkContext, unitOfWork, taskSchedulerGenerate));
            }
        }

        public void Notify(object obj, OrderChangeTopic topic)
        {
            // An unmapped runtime type is replaced by its direct base type, so a class derived one
            // level from a mapped entity still matches.
            Type objType = GetRealType(obj.GetType());
            // Drops changes whose type has no entry or whose topic is not among that type's
            // topics, e.g. an order_change_history raised under DeviceInteractive0.
            if (!IsRegisterTopic(objType, topic))
            {
                return;
            }
            if (!notifyActionConfigs[objType].IsValid(obj))
            {
                return;
            }
            // Process is stored as a delegate with the entity, so the handler runs only later in
            // CompleteNotify, not during Notify.
            notifyActions.Add(new EntityModifyInfo() { Action = notifyActionConfigs[objType].Process, Args = obj });
        }

        /// <summary>
        /// Pairs a queued handler with the entity it was queued for.
        /// </summary>
        private class EntityModifyInfo
        {
            public Action<object> Action { get; set; }

            public object Args { get; set; }
        }

        /// <summary>
        /// Pending handler calls, filled by Notify in arrival order and run by CompleteNotify.
        /// </summary>
        private List<EntityModifyInfo> notifyActions;

        public void CompleteNotify()
        {
            if (notifyActions.IsEmpty())
            {
                return;
            }
            // Runs handlers in queue order; an exception from one propagates and stops the
            // remaining calls.
            foreach (var item in notifyActions)
            {
                item.Action(item.Args);
            }
        }

        /// <summary>
        /// Type -&gt; topics, built once in the constructor by inverting GetTopicTypeMap.
        /// </summary>
        private Dictionary<Type, List<OrderChangeTopic>> typeTopicMap;

        /// <summary>
        /// One handler per entity type; that single instance serves every queued entry of its type.
        /// </summary>
        private Dictionary<Type, IEntityModify> notifyActionConfigs;

        private bool IsRegisterTopic(Type t, OrderChangeTopic topic)
        {
            return typeTopicMap.ContainsKey(t) && typeTopicMap[t].Contains(topic);
        }

        /// <summary>
        /// Returns t when it is a key of typeTopicMap, otherwise t.BaseType without checking that
        /// the base is mapped; IsRegisterTopic then rejects an unmapped base.
        /// </summary>
        private Type GetRealType(Type t)
        {
            if (!typeTopicMap.ContainsKey(t))
            {
                return t.BaseType;
            }
            return t;
        }

        /// <summary>
        /// Each type is listed under one topic only, so device_interactive_task changes are handled
        /// only under DeviceInteractive0 and order_change_history only under OrderChangeHistory1.
        /// </summary>
        private Dictionary<OrderChangeTopic, List<Type>> GetTopicTypeMap()
        {
            return new Dictionary<OrderChangeTopic, List<Type>>()
            {
                { OrderChangeTopic.DeviceInteractive0,new List<Type>(){
                    typeof(device_interactive_task)
                } },
                { OrderChangeTopic.OrderChangeHistory1,new List<Type>(){
                   typeof(order_change_history)
                } }
            };
        }

        /// <summary>
        /// 倒置字典
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="map"></param>
        /// <returns></returns>
        private Dictionary<TValue, List<TKey>> ReverseMap<TKey, TValue>(Dictionary<TKey, List<TValue>> map)
        {
            Dictionary<TValue, List<TKey>> result = new Dictionary<TValue, List<TKey>>();
            foreach (var item in map)
            {
                foreach (var value in item.Value)
                {
                    // Keeps every key that lists the value, so a type under two topics gets both.
                    if (result.ContainsKey(value))
                    {
                        result[value].Add(item.Key);
                    }
                    else
                    {
                        result.Add(value, new List<TKey>() { item.Key });
                    }
                }
            }
            return result;
        }
    }
}
