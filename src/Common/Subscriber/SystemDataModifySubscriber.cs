/*
 * Refreshes cached system data when an entity of a watched type changes. systemDataTopicTypes
 * groups entity types under topic names, and typeMap maps a type to its topic for IsTopic and
 * Topic. Topic stores the chosen topic in a field. Notifies then calls the public parameterless
 * CacheManagerEx method named Set plus that topic, so Topic must be called on the same instance
 * before any notification. The objects passed in are not read; only the topic decides which cache
 * is rebuilt.
 */
using System;
using System.Collections.Generic;

using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Subscriber
{
    /// <summary>
    /// 信息修改订阅者
    /// </summary>
    public class SystemDataModifySubscriber : ISubscriberTopic
    {
        /// <summary>
        /// Last topic returned by Topic; Notifies reads it, so every later call on this instance
        /// shares it.
        /// </summary>
        private string topic;
        /// <summary>
        /// 系统数据修改主题及对应的类型枚举
        /// </summary>
        private readonly Dictionary<string, List<Type>> systemDataTopicTypes = new Dictionary<string, List<Type>>()
        {
            {
                "Sys",
                new List<Type>{ typeof(code), typeof(zone), typeof(loc_type),
                    typeof(route),typeof(driver),typeof(vehicle),typeof(carrier), typeof(sys_profile), typeof(code_driven_action),
                    typeof(loc), typeof(location_scan), typeof(location_occupied),typeof(employees), typeof(sts_code), typeof(uom_sp_pack_std), typeof(SCM.WMS7.Model.iView.IView_B_Com)}
            },
             {
                "Owner",
                new List<Type>{ typeof(owner), typeof(owner_group), typeof(customer), typeof(vendor), typeof(freight_rate_bill), typeof(parcel_transmit_address),typeof(parcel_transmit_area),
                    typeof(parcel_transmit_postcode),typeof(parcel_transmit_remote)}
            },
            {
                "Sku",
                  new List<Type>{ typeof(SCM.WMS7.Model.iView.IView_Sku),typeof(lot_attribute),typeof(sku_alias), typeof(sku_barcode), typeof(sku_pack), typeof(sku_replenishment), typeof(shelf_life_addition)  ,  typeof(sku_rule) }
            },
            {
                "Supplier",
                new List<Type>{ typeof(supplier),typeof(ext_supplier), typeof(supplier_warehouse), typeof(supplier_group), typeof(ecp_cross_dock)}
            },
            {
                "POReceiptRules",
                new List<Type>{ typeof(ib_order_type), typeof(ib_order_type_asn_flow), typeof(ib_order_type_po_flow), typeof(receipt_type_rule) }
            },
            {
                "OrderRules",
                new List<Type>{ typeof(ob_order_type), typeof(ob_order_type_soflow),  typeof(ob_order_type_wo_flow), typeof(order_type_rule), typeof(order_type_rule_detail), typeof(order_validation_rule)  }
            },
            {
                "KittingRules", new List<Type>{ typeof(kitting_type), typeof(kitting_type_soflow), typeof(kitting_type_wo_flow), typeof(bom_hdr), typeof(bom_dtl) }
            },
            {
                "DeDevanRules", new List<Type>{ typeof(devan_type), typeof(devan_type_bomflow), typeof(devan_type_soflow), typeof(devan_type_wo_flow) }
            },
            {
                "RecountRules",
                new List<Type>{ typeof(adjm_gen_rule), typeof(adjm_gen_rule_criteria_detail), typeof(adjm_dtl_template), typeof(adjm_type), typeof(adjm_rule), typeof(adjm_code), typeof(adjm_code_gen_action), typeof(adjm_code_trans_detail) }
            },
            {
                "AllocationRules",
                new List<Type>{ typeof(allocation_rule), typeof(allocationrule_criteria_detail), typeof(inv_alloc_strategy), typeof(inv_alloc_strategy_detail) , typeof(inv_sel_strategy), typeof(inv_sel_strategy_level) }
            },
            {
                "ReplenishmentRules", new List<Type>{ typeof(inv_replenishment), typeof(inv_replenishment_execute) , typeof(inv_replenishment_execute_seq) }
            },
            {
                "TaskRules", new List<Type>{ typeof(task_type), typeof(task_priority), typeof(task_generate_rule), typeof(task_generate_rule_detail), typeof(workqueue) }
            },
            {
                "WaveRules", new List<Type>{ typeof(wave_author), typeof(wave_template), typeof(wave_template_criteria_detail)}
            },
            {
                "MessageSubscribtion", new List<Type>{ typeof(message_err_subscription) }
            },
            {
                "MobileRule", new List<Type>{ typeof(mobile_menu_action), typeof(mobile_menu_dtl) }
            },
            {
                "PDADisplayOrderRule", new List<Type>{ typeof(pda_sort_rule), typeof(pda_sort_rule_dtl)}
            },
            {
                "XMLFlowStrategy", new List<Type>{ typeof(flow_strategy_dtl)}
            },
            {
                "InterfaceMap", new List<Type>{ typeof(flw_ob_rcpt_types), typeof(flw_ob_types), typeof(flw_exec_modes), typeof(flw_cnt_types), typeof(flw_adj_types), typeof(idm_dlv_std), typeof(ecp_stock_loc_map), typeof(rf_order_types_newmes),
                    typeof(rf_order_trans_types),typeof(rf_editor_defaults), typeof(cnt_gen_id), typeof(appointment_in), typeof(appointment_out)}
            },
            {
                "RouteRules",
                new List<Type>{ typeof(ob_route_rule), typeof(ob_route_rule_detail), typeof(ob_route_operation), typeof(ob_route_path), typeof(routea_rule), typeof(ecp_carrier_service),
                    typeof(postcode_tonedeliverylocation), typeof(deliverylocation), typeof(exppress_companyto_suppliercode)}
            },
            {
                "LaborrateRules",
                new List<Type>{ typeof(functionlut), typeof(actionlut), typeof(wm_sys_operator), typeof(wm_standard_lut), typeof(userlut), typeof(go_list), typeof(ob_item_event_lut),
                    typeof(wm_profilelut),typeof(wm_statelut),typeof(wm_userlut), }
            },
            {
                "PrintTemplates",
                new List<Type>{ typeof(prt_template), }
            },
            {
                "PalletSpecification",
                new List<Type>{ typeof(ecp_padheight)}
            },
            {
                "Mconfigure",
                new List<Type>{ typeof(exception_desc)}
            },

            {
                "TransportationExpensesConfiguration",
                new List<Type>{  typeof(tms_calc_weight_rule) }
            },
            {
                "InventoryTransaction",
                new List<Type>{  typeof(tms_calc_weight_rule) }
            },
            {
                "OutboundStrategyConfiguration",
                new List<Type>
                {
                    typeof(ob_order_strategy) , typeof(ob_order_strategy_wh) , typeof(ob_order_strategy_detail)
                }
            }
        };
        /// <summary>
        /// Type-to-topic lookup that IsTopic and Topic consult, first for the type itself and then
        /// for its direct base type.
        /// </summary>
        private readonly Dictionary<Type, string> typeMap = new Dictionary<Type, string>();

        /// <summary>
        /// Taken once when this subscriber is created and used as the target of every Set call.
        /// </summary>
        private readonly CacheManagerEx cacheManager = CacheManagerEx.GetCurrentCacheManager();

        /// <summary>
        /// 此主题是否在指定的类型中
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public bool IsTopic(Type t)
        {
            // Checks only the type and its direct base type, so a type two levels below a mapped
            // one does not match. For a type with no base type, such as object, ContainsKey
            // receives null and throws.
            return typeMap.ContainsKey(t) || typeMap.ContainsKey(t.BaseType);
        }

        /// <summary>
        /// 返回对应的通知主题
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public string Topic(Type t)
        {
            // Uses the same one-level fallback as IsTopic; if neither type is mapped, the indexer
            // throws KeyNotFoundException, so IsTopic has to be true for t before this is called.
            if (!typeMap.ContainsKey(t))
            {
                t = t.BaseType;
            }
            topic = typeMap[t];
            return topic;
        }

        /// <summary>
        /// 通知消费者
        /// </summary>
        /// <param name="objs"></param>
        public void Notifies(System.Collections.IList objs)
        {
            //使用反射方式[Set+Topic]定位到对应的方法

            var method = cacheManager.GetType().GetMethod("Set" + topic);

            // Example: topic Sku looks up SetSku. When CacheManagerEx has no public method of that
            // name, nothing is refreshed and no error is raised.
            if (method == null)
            {
                
                return;
            }
            //如果不执行方法没有修改数据，就不需要取新的数据
            try
            {
                // The method is invoked with no arguments, so a Set method that takes parameters
                // throws. That error, and any error thrown inside the method, is swallowed by the
                // empty catch, so a failed refresh never reaches the caller.
                method.Invoke(cacheManager, new object[] { });
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// 通知消费者
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        public void Notify<T>(T obj) where T : class, new()
        {
            // The object is only wrapped to reach Notifies, which ignores list contents, so even a
            // null obj triggers the refresh.
            Notifies(new List<T> { obj });
        }
        /// <summary>
        /// 通知消费者
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objs"></param>
        public void Notifies<T>(List<T> objs) where T : class, new()
        {
            // The list is passed on as IList; its items are not used.
            this.Notifies((System.Collections.IList)objs);
        }
    }
}
