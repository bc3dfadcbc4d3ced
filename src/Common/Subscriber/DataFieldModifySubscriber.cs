/*
 * Turns changes to SKU data into operation logs. For each sku, sku_rule, sku_alias, sku_barcode or
 * sku_udf object that the unit of work holds as Modified, it compares the original and current
 * values of that type's listed fields. It writes one log per OWNER_ID/SKU_ID key. The constructor
 * builds each type's field list by reflection, plus a per-type settings object with topic, key
 * fields and module. IsTopic fills typeMap, which maps a runtime type or a subclass of it to its
 * configured type, so Topic can only answer for a type IsTopic has already seen. Topic also stores
 * its answer in the topic field, which Notify checks, so Topic has to be called before Notify.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using System.Reflection;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Common.Subscriber
{
    public partial class DataFieldModifySubscriber : ISubscriberTopic
    {
        /// <summary>
        /// Notifies&lt;T&gt; forwards to the non-generic Notifies(IList) below.
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// Set only by Topic; Notify throws while it is still null.
        /// </summary>
        private string topic;
        /// <summary>
        /// Cache from a runtime type to the configured type it equals or derives from, filled
        /// lazily by IsTopic.
        /// </summary>
        private Dictionary<Type, Type> typeMap;

        /// <summary>
        /// Per configured type, the property names whose old and new values Notifies compares.
        /// </summary>
        private readonly Dictionary<Type, List<string>> fieldModifyConfig;

        /// <summary>
        /// Per configured type, an anonymous settings object read through dynamic: Topic, KeyFields
        /// for the business id and Module for the log. All five entries carry the same values, so
        /// every SKU-related change goes under the SKU module and one owner/SKU key.
        /// </summary>
        private readonly Dictionary<Type, dynamic> fieldModifyConfig2;
        
        public DataFieldModifySubscriber(IWmsWorkContext unity)
        {
            this.unity = unity;

            List<string> skuAttributes = skuAttributesList();
            List<string> skuRuleAttributes = skuRuleAttributesList();
            List<string> skuAliasAttributessAttributes = skuAliasAttributesList();
            List<string> skuBarCodeAttributes = skuBarCodeAttributesList();
            List<string> skuUdfAttributes = skuUdfAttributesList();

            this.fieldModifyConfig = new Dictionary<Type, List<string>>()
            {
                {typeof(SCM.WMS7.Model.Models.sku),skuAttributes },
                {typeof(SCM.WMS7.Model.Models.sku_rule),skuRuleAttributes },
                {typeof(SCM.WMS7.Model.Models.sku_alias),skuAliasAttributessAttributes },
                {typeof(SCM.WMS7.Model.Models.sku_barcode),skuBarCodeAttributes },
                {typeof(SCM.WMS7.Model.Models.sku_udf),skuUdfAttributes },
            };



            this.fieldModifyConfig2 = new Dictionary<Type, dynamic>()
            {
                {
                    typeof(SCM.WMS7.Model.Models.sku),
                    new
                    {
                        Topic = "sku",
                        KeyFields = new List<string>(){ "OWNER_ID", "SKU_ID" },
                        Module = OperationModule.SKU,
                        NewValueAlias = new Tuple<string, string>("SKU",C.R("Subscriber_000001"))
                    }
                },
                 {
                    typeof(SCM.WMS7.Model.Models.sku_rule),
                    new
                    {
                        Topic = "sku",
                        KeyFields = new List<string>(){ "OWNER_ID", "SKU_ID" },
                        Module = OperationModule.SKU,
                        NewValueAlias = new Tuple<string, string>("SKU",C.R("Subscriber_000001"))
                    }
                },
                  {
                    typeof(SCM.WMS7.Model.Models.sku_alias),
                    new
                    {
                        Topic = "sku",
                        KeyFields = new List<string>(){ "OWNER_ID", "SKU_ID" },
                        Module = OperationModule.SKU,
                        NewValueAlias = new Tuple<string, string>("SKU",C.R("Subscriber_000001"))
                    }
                },
                   {
                    typeof(SCM.WMS7.Model.Models.sku_barcode),
                    new
                    {
                        Topic = "sku",
                        KeyFields = new List<string>(){ "OWNER_ID", "SKU_ID" },
                        Module = OperationModule.SKU,
                        NewValueAlias = new Tuple<string, string>("SKU",C.R("Subscriber_000001"))
                    }
                },
                   {
                    typeof(SCM.WMS7.Model.Models.sku_udf),
                    new
                    {
                        Topic = "sku",
                        KeyFields = new List<string>(){ "OWNER_ID", "SKU_ID" },
                        Module = OperationModule.SKU,
                        NewValueAlias = new Tuple<string, string>("SKU",C.R("Subscriber_000001"))
                    }
                }
            };
            typeMap = new Dictionary<Type, Type>();
        }


        /// <summary>
        ///  此主题是否在指定的类型中
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public bool IsTopic(Type t)
        {
            // A cached hit skips the key scan; types that never match are not cached and are
            // scanned again on each call.
            if (typeMap.ContainsKey(t))
                return true;
            // A subclass also matches, so a type derived from sku is treated as sku; the first key
            // in dictionary order that fits is taken.
            var keyType = fieldModifyConfig.Keys.FirstOrDefault(n => (t == n) || (t.IsSubclassOf(n)));
            if (keyType == null)
                return false;
            typeMap.Add(t, keyType);
            return true;
        }
        /// <summary>
        /// 返回对应的通知主题
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public string Topic(Type t)
        {
            
            // Returns null for a type IsTopic has not seen, and that null is also stored in the
            // topic field.
            topic = typeMap.ContainsKey(t) ? (fieldModifyConfig2[typeMap[t]].Topic) : null;
            return topic;
        }
        /// <summary>
        /// 通知消费者
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        public void Notify<T>(T obj)  where T:class,new()
        {
            // The topic field comes from the last Topic call on this instance; a null object is
            // ignored only after this check passes.
            if (topic == null)
                throw new ArgumentNullException(nameof(topic));
            if (obj == null)
                return;
            Notifies(new List<T>() { obj });
        }
 
        /// <summary>
        /// 通知消费者
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objs"></param>
        public void Notifies<T>(List<T> objs)  where T:class,new()
        {
            this.Notifies((System.Collections.IList)objs);
        }

        /// <summary>
        /// For the changed objects of the topic types (Modified in the unit of work), one operation log per business key
        /// and module: the tracked fields whose current value differs from the original one, each once, though several
        /// objects of the key carry it (a SKU and its rule both hold SKU_NAME), as {field: [old, new]}; a key with no such
        /// change writes nothing.
        /// </summary>
        public void Notifies(System.Collections.IList objs)
        {
            if (objs == null)
            {
                return;
            }
            // Change detection relies on this context's change tracker, so only objects it tracks
            // can show as Modified; an untracked object comes back Detached and is skipped below.
            var context = unity.Resolve<global::Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>().DataContext;
            var logProcessor = unity.Resolve<SCM.WMS7.Service.OperationLog.IOperationLogProcessor>();
            // Keyed by (business id, module); each value maps a field name to the pair {old, new}.
            var logs = new Dictionary<(string, SCM.WMS7.Service.OperationLog.OperationModule), Dictionary<string, object[]>>();
            foreach (var obj in objs)
            {
                if (obj == null || !IsTopic(obj.GetType()))
                {
                    continue;
                }
                // IsTopic has just added or confirmed this type in typeMap, so the lookup finds
                // it.
                var type = typeMap[obj.GetType()];
                var entry = context.Entry(obj);
                // Added, Deleted and Unchanged entries write no field log.
                if (entry.State != Microsoft.EntityFrameworkCore.EntityState.Modified)
                {
                    continue;
                }
                // The cast gives the dynamic Module a static OperationModule type so the tuple
                // matches the dictionary key. Example: a sku and its sku_rule, both with OWNER_ID
                // O1 and SKU_ID S1, share the key ("O1|^|S1", SKU).
                var logKey = (GetIdVal(obj, type), (SCM.WMS7.Service.OperationLog.OperationModule)fieldModifyConfig2[type].Module);
                if (!logs.TryGetValue(logKey, out var changes))
                {
                    // The entry is created before any change is found; keys that end with no
                    // changes are filtered out when the logs are written.
                    logs[logKey] = changes = new Dictionary<string, object[]>();
                }
                foreach (var field in fieldModifyConfig[type])
                {
                    // FindProperty returns null for a name that is not a mapped scalar property of
                    // the entity, such as a navigation, so such names are passed over.
                    var property = entry.Metadata.FindProperty(field);
                    // If an earlier object with the same key already recorded this field, the
                    // first recorded pair is kept.
                    if (property == null || changes.ContainsKey(field))
                    {
                        continue;
                    }
                    var oldValue = entry.OriginalValues[property];
                    var newValue = entry.CurrentValues[property];
                    // object.Equals compares boxed primitives and strings by value and treats two
                    // nulls as equal, so a field that stays null is not logged.
                    if (!Equals(oldValue, newValue))
                    {
                        changes[field] = new[] { oldValue, newValue };
                    }
                }
            }
            foreach (var log in logs.Where(n => n.Value.Count > 0))
            {
                // Example: SKU_NAME changed from A to B and LENGTH from 1 to 2 give
                // "#SKU_NAME#:A->B,#LENGTH#:1->2"; a null value prints as nothing between the
                // separators.
                logProcessor.UdfLog(new SCM.WMS7.Service.OperationLog.UdfOperationInfo
                {
                    BussnessId = log.Key.Item1,
                    OperationModule = log.Key.Item2,
                    // The log text names each field as a #key# (the form UdfOperationProcessor reads), then its old and new value.
                    OperationLog = string.Join(",", log.Value.Select(c => "#" + c.Key + "#:" + c.Value[0] + "->" + c.Value[1]))
                });
            }
        }

        /// <summary>
        /// Builds the business id from the key fields read on the configured type, which a subclass
        /// inherits. Convert.ToString turns a null value into an empty string, so OWNER_ID O1 with
        /// a null SKU_ID gives "O1|^|".
        /// </summary>
        private string GetIdVal<T>(T obj, Type type)
        {
            
            var keys = fieldModifyConfig2[type].KeyFields;
            List<string> vals = new List<string>();
            foreach (var item in keys)
            {
                var info = ReflectionTool.GetPropertyInfoFromCache(type, item);
                vals.Add(Convert.ToString(info.GetValue(obj)));
            }
            return string.Join("|^|", vals);
        }
        #region 表字段获取



        private List<string> skuAttributesList()
        {
            SCM.WMS7.Model.Models.sku sku = new SCM.WMS7.Model.Models.sku ();
            var TValue = getProperties<SCM.WMS7.Model.Models.sku>(sku);
            // Besides UPDATED_DATE, these names match sku's properties for related records, such
            // as owner, sku_rule and sku_udf, whose contents are not compared as sku fields.
            string[] exceptkeyArr = {
            "inv_key_lot",
        "inv_lot",
        "inv_lot_loc_lpn_case",
        "lot_attribute",
        "owner",
        "receipt_detail",
        "sku_alias",
        "sku_barcode",
        "sku_pack",
        "sku_replenishment", "sku_rule", "sku_udf",
        //分离赋值操作所加应该移除的属性
        "UPDATED_DATE" };
            TValue.RemoveAll(exceptkeyArr.ToList());//排除不应该存在于修改记录内的实体属性
            return TValue;
        }

        /// <summary>
        /// Removes the sku property and UPDATED_DATE, so a save that only stamps UPDATED_DATE
        /// writes no log; the alias, barcode and udf lists below are built the same way.
        /// </summary>
        private List<string> skuRuleAttributesList()
        {
            SCM.WMS7.Model.Models.sku_rule sku_Rule = new SCM.WMS7.Model.Models.sku_rule ();
            var TValue = getProperties<SCM.WMS7.Model.Models.sku_rule>(sku_Rule);
            TValue.Remove("sku");
            TValue.Remove("UPDATED_DATE");
            return TValue;
        }

        private List<string> skuAliasAttributesList()
        {
            SCM.WMS7.Model.Models.sku_alias sku_Alias = new SCM.WMS7.Model.Models.sku_alias ();
            var TValue = getProperties<SCM.WMS7.Model.Models.sku_alias>(sku_Alias);
            TValue.Remove("sku");
            TValue.Remove("UPDATED_DATE");
            return TValue;
        }


        private List<string> skuBarCodeAttributesList()
        {

            SCM.WMS7.Model.Models.sku_barcode  sku_Barcode = new SCM.WMS7.Model.Models.sku_barcode ();
            var TValue = getProperties<SCM.WMS7.Model.Models.sku_barcode>(sku_Barcode);
            TValue.Remove("sku");
            TValue.Remove("UPDATED_DATE");
            return TValue;
        }

        private List<string> skuUdfAttributesList()
        {
            SCM.WMS7.Model.Models.sku_udf sku_Udf = new SCM.WMS7.Model.Models.sku_udf();
            var TValue = getProperties<SCM.WMS7.Model.Models.sku_udf>(sku_Udf);
            TValue.Remove("sku");
            TValue.Remove("UPDATED_DATE");
            return TValue;
        }
        #endregion
        /// <summary>
        /// Returns the names of the public instance properties of t's runtime type, in reflection
        /// order; a null t, or a type with no such properties, gives an empty list.
        /// </summary>
        private List<string> getProperties<T>(T t)
        {

            List<string> str = new List<string>() { };
            string stringList = string.Empty;
            if (t == null)
            {
                return str;
            }
            System.Reflection.PropertyInfo[] properties = t.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (properties.Length <= 0)
            {
                return str;

            }
            foreach (System.Reflection.PropertyInfo item in properties)
            {
                string name = item.Name;
                stringList = stringList + name + ",";

            }
            // Drops the trailing comma before splitting; the length check above keeps Substring
            // from running on an empty string, where it would throw.
            stringList = stringList.Substring(0, stringList.Length - 1);
            return stringList.Split(',').ToList();
        }

    }
}
