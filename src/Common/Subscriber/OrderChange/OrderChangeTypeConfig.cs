/*
 * Holds the fixed registration tables for order changes and serves them inverted, keyed the way
 * lookups need them. Each private Get...Map method builds a fresh table from one key to a list of
 * members, ReverseMap turns it around so each member maps to the keys that list it, and the three
 * public getters build their inverted table on first call and keep it in a field for later calls.
 * The type-to-topic table keeps every topic of a type, while the type-to-module and
 * task-source-to-module tables keep only one module per key. ModuleInfo pairs a TaskModule with
 * the name of the key field for that module's entities.
 */
using Quantum.FrameWorkCore.Ioc.Contract;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Subscriber.OrderChange
{
    /// <summary>
    /// 订单变化类注册类
    /// </summary>
    public class OrderChangeTypeConfig
    {
        /// <summary>
        /// Cache for GetTypeTopicMap; null until the first call, after which the same dictionary
        /// instance goes to every caller, so a change one caller makes to it is seen by all.
        /// </summary>
        private Dictionary<Type, List<OrderChangeTopic>> typeTopicMap;
        public Dictionary<Type, List<OrderChangeTopic>> GetTypeTopicMap()
        {
            // Example: putaway_task_detail is listed under both topics, so it maps to
            // [DeviceInteractive0, OrderChangeHistory1], whereas receipt maps to
            // [OrderChangeHistory1] only.
            if (typeTopicMap == null)
            {
                typeTopicMap = ReverseMap(GetTopicTypeMap());
            }
            return typeTopicMap;
        }

        /// <summary>
        /// Cache for GetTypeModuleMap, built once like typeTopicMap; it has no key for types absent
        /// from GetModuleTypeMap, such as receipt_detail or device_interactive_task_detail, even
        /// though both are registered in the topic table.
        /// </summary>
        private Dictionary<Type, ModuleInfo> typeModuleMap;
        public Dictionary<Type, ModuleInfo> GetTypeModuleMap()
        {
            if (typeModuleMap == null)
            {
                // ReverseMap gives each type a list of modules and ToDictionary keeps only the
                // first; as the table stands each type is under one module, so e.g.
                // inv_move_detail maps to the 移库管理 ModuleInfo with KeyField MOVE_ID, and a type
                // added to a second module would silently lose all but one entry.
                typeModuleMap = ReverseMap(GetModuleTypeMap()).ToDictionary(x => x.Key, x => x.Value.First());
            }
            return typeModuleMap;
        }

        /// <summary>
        /// Cache for GetTaskSourceModuleMap, built once on first call and then shared.
        /// </summary>
        private Dictionary<TaskSource, TaskModule> taskSourceModuleMap;
        public Dictionary<TaskSource, TaskModule> GetTaskSourceModuleMap()
        {
            if (taskSourceModuleMap == null)
            {
                // Inverts module->sources and keeps one module per source, e.g. 二次分配拣货指令 -> 出库管理
                // and 装配界面 -> 组装管理; each source sits under one module in the table, so nothing is
                // dropped.
                taskSourceModuleMap = ReverseMap(GetModuleTaskSourceMap()).ToDictionary(x => x.Key, x => x.Value.First());
            }
            return taskSourceModuleMap;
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
            // Builds value->keys: for each key, every one of its values gets that key appended,
            // creating the list on first sight, so a list's key order follows enumeration of the
            // source map.
            Dictionary<TValue, List<TKey>> result = new Dictionary<TValue, List<TKey>>();
            foreach (var item in map)
            {
                foreach (var value in item.Value)
                {
                    // A value listed twice under the same key receives that key twice; no
                    // de-duplication is done.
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

        /// <summary>
        /// 主题-》类型
        /// </summary>
        /// <returns></returns>
        private Dictionary<OrderChangeTopic, List<Type>> GetTopicTypeMap()
        {
            // Returns a new dictionary on each call. The DeviceInteractive0 list omits receipt,
            // receipt_detail, inv_move, inv_move_detail, container and the vas, assembly and
            // disassembly order headers, so in the inverted table those types map to
            // OrderChangeHistory1 alone.
            return new Dictionary<OrderChangeTopic, List<Type>>()
            {
                { OrderChangeTopic.DeviceInteractive0,new List<Type>(){
                    typeof(putaway_task_detail),
                    typeof(device_interactive_task),
                    typeof(inv_count),
                    typeof(inv_count_detail),
                    typeof(device_interactive_task_detail),
                    typeof(shipping_container),
                    typeof(replenishment),
                    typeof(inv_move_pick_detail),
                    typeof(shipping_order),
                    typeof(shipping_trade_partner),
                    typeof(shipping_transport),
                    typeof(shipping_udf),
                    typeof(shipping_stockup_detail),
                    typeof(shipping_pick_detail),
                    typeof(shipping_detail_history),
                    typeof(receipt_detail_lpn),
                    typeof(receipt_detail_history),
                    typeof(location_pick_route),
                    typeof(custom_data_source),
                    typeof(vas_pick_detail),
                    typeof(vas_putaway_detail),
                    typeof(assembly_putaway_detail),
                    typeof(assembly_pick_detail),
                    typeof(disassembly_putaway_detail),
                    typeof(disassembly_pick_detail),
                } },
                { OrderChangeTopic.OrderChangeHistory1,new List<Type>(){
                    typeof(receipt),
                    typeof(receipt_detail),
                    typeof(putaway_task_detail),
                    typeof(device_interactive_task),
                    typeof(inv_count),
                    typeof(inv_count_detail),
                    typeof(shipping_container),
                    typeof(replenishment),
                    typeof(inv_move),
                    typeof(inv_move_detail),
                    typeof(inv_move_pick_detail),
                    typeof(shipping_order),
                    typeof(shipping_trade_partner),
                    typeof(shipping_transport),
                    typeof(shipping_udf),
                    typeof(shipping_stockup_detail),
                    typeof(shipping_pick_detail),
                    typeof(shipping_detail_history),
                    typeof(container),
                    typeof(receipt_detail_lpn),
                    typeof(receipt_detail_history),
                    typeof(location_pick_route),
                    typeof(custom_data_source),
                    typeof(vas_order),
                    typeof(assembly_order),
                    typeof(disassembly_order),
                    typeof(vas_pick_detail),
                    typeof(vas_putaway_detail),
                    typeof(assembly_putaway_detail),
                    typeof(assembly_pick_detail),
                    typeof(disassembly_putaway_detail),
                    typeof(disassembly_pick_detail),
                } }
            };
        }

        /// <summary>
        /// 模块-》模型
        /// </summary>
        /// <returns></returns>
        private Dictionary<ModuleInfo, List<Type>> GetModuleTypeMap()
        {
            // Each ModuleInfo key is a new instance and ModuleInfo does not override Equals or
            // GetHashCode, so keys compare by reference; two entries with the same Module would
            // not collide here and would both reach ReverseMap.
            return new Dictionary<ModuleInfo, List<Type>>()
            {
                { new ModuleInfo(){ Module= TaskModule.入库管理, KeyField= "RECEIPT_ID" },new List<Type>(){
                    typeof(receipt),
                    typeof(putaway_task_detail),
                    typeof(receipt_detail_lpn),
                    typeof(receipt_detail_history),
                } },
                { new ModuleInfo(){ Module= TaskModule.出库备货, KeyField= "SHIPPING_CONTAINER_ID"     },new List<Type>(){
                    typeof(shipping_container),
                } },
                { new ModuleInfo(){ Module= TaskModule.设备交互管理, KeyField= "DEVICE_INTERACTIVE_TASK_ID" },new List<Type>(){
                    typeof(device_interactive_task),
                } },
                { new ModuleInfo(){ Module= TaskModule.库存盘点管理, KeyField= "INVCOUNT_ID"        },new List<Type>(){
                    typeof(inv_count),
                    typeof(inv_count_detail),
                } },
                { new ModuleInfo(){ Module= TaskModule.补货管理, KeyField= "REPLENISHMENT_ID"        },new List<Type>(){
                    typeof(replenishment),
                } },
                { new ModuleInfo(){ Module= TaskModule.移库管理, KeyField= "MOVE_ID"               },new List<Type>(){
                    typeof(inv_move),
                    typeof(inv_move_detail),
                    typeof(inv_move_pick_detail),
                } },
                { new ModuleInfo(){ Module= TaskModule.出库管理, KeyField= "SHIPPING_ORDER_ID"      },new List<Type>(){
                    typeof(shipping_order),
                    typeof(shipping_trade_partner),
                    typeof(shipping_transport),
                    typeof(shipping_udf),
                    typeof(shipping_stockup_detail),
                    typeof(shipping_pick_detail),
                    typeof(shipping_detail_history),
                } },
                { new ModuleInfo(){ Module= TaskModule.容器管理, KeyField= "CONTAINER_ID"         },new List<Type>(){
                    typeof(container),
                } },
                { new ModuleInfo(){ Module= TaskModule.行车路线管理, KeyField= "PICK_ROUTE_ID"       },new List<Type>(){
                    typeof(location_pick_route),
                } },
                { new ModuleInfo(){ Module= TaskModule.自定义数据源管理, KeyField= "CUSTOM_DATA_SOURCE_ID" },new List<Type>(){
                    typeof(custom_data_source),
                } },
               { new ModuleInfo(){ Module= TaskModule.VAS加工管理, KeyField= "VAS_ORDER_ID"       },new List<Type>(){
                    typeof(vas_order),
                    typeof(vas_pick_detail),                   
                    typeof(vas_putaway_detail),
                } },
               { new ModuleInfo(){ Module= TaskModule.组装管理, KeyField= "ASSEMBLY_ID"       },new List<Type>(){
                    typeof(assembly_order),
                    typeof(assembly_pick_detail),
                    typeof(assembly_putaway_detail),
                } },
               { new ModuleInfo(){ Module= TaskModule.拆解管理, KeyField= "DISASSEMBLY_ID"       },new List<Type>(){
                    typeof(disassembly_order),
                    typeof(disassembly_pick_detail),
                    typeof(disassembly_putaway_detail),
                } }
            };
        }

        /// <summary>
        /// Module -&gt; task sources; GetTaskSourceModuleMap inverts it so a TaskSource resolves to
        /// its module, and a source missing from these lists has no key in the inverted table.
        /// </summary>
        private Dictionary<TaskModule, List<TaskSource>> GetModuleTaskSourceMap()
        {
            return new Dictionary<TaskModule, List<TaskSource>>()
            {
                { TaskModule.入库管理, new List<TaskSource>()
                    {
                        TaskSource.入库单,
                        TaskSource.收货任务,
                        TaskSource.待入库容器任务,
                    } },
                {TaskModule.出库备货, new List<TaskSource>()
                    {
                        TaskSource.备货容器
                    }},
                {TaskModule.设备交互管理, new List<TaskSource>()
                    {
                        TaskSource.设备交互任务
                    }},
                {TaskModule.库存盘点管理, new List<TaskSource>()
                    {
                        TaskSource.盘点任务
                    }},
                {TaskModule.补货管理, new List<TaskSource>()
                    {
                        TaskSource.补货任务
                    }},
                {TaskModule.移库管理, new List<TaskSource>()
                    {
                        TaskSource.移库任务
                    }},
                {TaskModule.出库管理, new List<TaskSource>()
                    {
                        TaskSource.订单,
                        TaskSource.二次分配拣货指令,
                    }
                },
                {TaskModule.容器管理, new List<TaskSource>()
                    {
                        TaskSource.容器
                    } },
                {TaskModule.行车路线管理, new List<TaskSource>()
                    {
                        TaskSource.拣货路线
                    }},
                {TaskModule.自定义数据源管理, new List<TaskSource>()
                    {
                        TaskSource.数据源
                    }},
                {TaskModule.VAS加工管理, new List<TaskSource>()
                    {
                        TaskSource.增值服务生成,
                        TaskSource.加工,
                    }},
                {TaskModule.组装管理,
                    new List<TaskSource>()
                    {
                        TaskSource.组装,
                        TaskSource.装配界面,
                    }},
                {TaskModule.拆解管理,
                    new List<TaskSource>()
                    {
                        TaskSource.拆解,
                        TaskSource.解装界面,
                    }},
            };
        }

    }

    /// <summary>
    /// 模块信息
    /// </summary>
    public class ModuleInfo
    {
        /// <summary>
        /// 键值字段
        /// </summary>
        public string KeyField { get; set; }
        /// <summary>
        /// 模块
        /// </summary>
        public TaskModule Module { get; set; }
    }
}
