/*
 * Turns edits to billing rates, their filters, rate details and contracts into operation-log
 * entries. IsTopic maps an object's runtime type to the configured entity type it equals or
 * derives from and caches the pair in typeMap. Topic reads that cache and stores the result in the
 * shared topic field, which Notify requires, so IsTopic must run before Topic, and Topic before
 * Notify. Notifies looks each object up in the EF Core change tracker of the resolved unit of
 * work, compares the original and current values of the tracked fields for its mapped type, and
 * passes the differences to the operation-log processor, keyed by the object's key values.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Subscriber
{
    public partial class BillingFieldModifySubscriber : ISubscriberTopic
    {
        private Quantum.Framework.IWmsWorkContext _unity;
        /// <summary>
        /// 类型映射
        /// </summary>
        private Dictionary<Type, Type> typeMap;
        /// <summary>
        /// 主题
        /// </summary>
        private string topic;
        /// <summary>
        /// 对象-比对字段 集合
        /// </summary>
        private readonly Dictionary<Type, List<string>> _fieldModifyConfig = new Dictionary<Type, List<string>> {
            //字段 ，对比需要更新的字段集合。对象更新后的字段和此集合中的字段先比对，相同字段才会更新。
            { typeof(billing_rate),new List<string>{nameof(billing_rate.RATE_NAME),nameof(billing_rate.CONTRACT_ID),nameof(billing_rate.CHARGE_TYPE_SC),nameof(billing_rate.CALCULATE_TYPE),
            nameof(billing_rate.LOW_CHARGE),nameof(billing_rate.EFFECTIVE_DATE),nameof(billing_rate.EXPIRATION_DATE),nameof(billing_rate.TAX_CATEGORY),nameof(billing_rate.TAX_RATE) } },//费率
            { typeof(billing_rate_filter),new List<string>{nameof(billing_rate_filter.FILTER_TABLE),nameof(billing_rate_filter.FILTER_FIELD),nameof(billing_rate_filter.OPERATOR),nameof(billing_rate_filter.FILTER_VALUE),
            nameof(billing_rate_filter.GROUP),nameof(billing_rate_filter.LOGIC)} },//费率订单约束
            { typeof(billing_rate_data_filter),new List<string>{nameof(billing_rate_data_filter.FILTER_TABLE),nameof(billing_rate_data_filter.FILTER_FIELD),nameof(billing_rate_data_filter.OPERATOR),nameof(billing_rate_data_filter.FILTER_VALUE),
            nameof(billing_rate_data_filter.GROUP),nameof(billing_rate_data_filter.LOGIC)} },//数据约束
            {typeof(billing_rate_detail),new List<string>{nameof(billing_rate_detail.BREAK),nameof(billing_rate_detail.PRICE),nameof(billing_rate_detail.STEP),nameof(billing_rate_detail.RL_DESC),nameof(billing_rate_detail.BILLING_UNIT),
            nameof(billing_rate_detail.GROUP_VALUE_ID),nameof(billing_rate_detail.DEFAULT_CHARGE),nameof(billing_rate_detail.PRICE_METHOD_ID),nameof(billing_rate_detail.TIME_PERIOD),nameof(billing_rate_detail.HOLIDAY_TYPE),
            nameof(billing_rate_detail.HOLIDAY_PRICE)}},//费率明细分级
            { typeof(billing_contract),new List<string>{nameof(billing_contract.CONTRACT_NAME),nameof(billing_contract.CHARGE_OBJECT_ID),nameof(billing_contract.CHARGE_OBJECT_NAME),nameof(billing_contract.RECEIVABLE_TYPE_SC),
            nameof(billing_contract.CURRENCY_SC),nameof(billing_contract.EFFECTIVE_DATE),nameof(billing_contract.EXPIRATION_DATE),nameof(billing_contract.IS_TAX_INCLUDED)} },//合同
        };
        /// <summary>
        /// 对象-主键 集合
        /// </summary>
        private readonly Dictionary<Type, object> _fieldModifyConfig2 = new Dictionary<Type, object> {
               //主题 ，主键名 ，日志对象类型及名称
            { typeof(billing_rate),new { Topic="billing_rate",KeyFields = new List<string> { "RATE_ID" }
                , Log = new Tuple<string,string>( "RATE","合同费率")} },
             { typeof(billing_rate_filter),new { Topic="billing_rate_filter",KeyFields=new List<string> { "RATE_ID" ,"LINE_ID" }
                 , Log = new Tuple<string,string>("RATE","订单约束设置") }  },
             { typeof(billing_rate_data_filter),new { Topic="billing_rate_data_filter",KeyFields = new List<string> { "RATE_ID","LINE_ID" }
                 , Log = new Tuple<string,string>("RATE", "数据约束设置")} },
             { typeof(billing_rate_detail),new { Topic="billing_rate_detail",KeyFields = new List<string> { "RATE_ID" }
                 , Log = new Tuple<string,string>("RATE", "费率明细分级")} },
             { typeof(billing_contract),new { Topic="billing_contract",KeyFields = new List<string> { "CONTRACT_ID" }
                 , Log = new Tuple<string,string >("CONTRACT","合同")} },
        };
        public BillingFieldModifySubscriber(Quantum.Framework.IWmsWorkContext unity)
        {
            this._unity = unity;
            // typeMap starts empty and is filled only by IsTopic; Topic and Notifies both read it,
            // so a type is unknown to them until IsTopic has accepted it.
            this.typeMap = new Dictionary<Type, Type>();
        }
        /// <summary>
        /// 判断是否为此队列中的对象
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public bool IsTopic(Type t)
        {
            if (this.typeMap.ContainsKey(t))
            {
                return true;
            }
            // A type matches its configured type exactly or by inheritance, so a class derived
            // from billing_rate maps to billing_rate, and later lookups in both config
            // dictionaries use that base type.
            var matchType = this._fieldModifyConfig.Keys.FirstOrDefault(n => t == n || t.IsSubclassOf(n));
            if (matchType == null)
            {
                return false;
            }
            // Only accepted types are cached; a rejected type is scanned against the keys again on
            // every call.
            this.typeMap.Add(t, matchType);
            return true;
        }
        /// <summary>
        /// 返回主题
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public string Topic(Type t)
        {
            // Returns null for any type IsTopic has not accepted, and because the result
            // overwrites the shared topic field, such a call also makes a following Notify throw.
            // The member is read through dynamic, so its name must match the anonymous objects in
            // _fieldModifyConfig2.
            this.topic = this.typeMap.ContainsKey(t)
               ? ((dynamic)this._fieldModifyConfig2[this.typeMap[t]]).Topic : null;

            return this.topic;
        }
        /// <summary>
        /// 触发全局Topic事件（单个）
        /// </summary>
        /// <param name="obj"></param>
        public void Notify<T>(T obj)
            where T : class, new()
        {
            // Notify throws unless the last Topic call produced a non-null topic; the Notifies
            // overloads do no such check.
            if (this.topic == null)
                throw new ArgumentNullException(nameof(this.topic));
            if (obj == null)
                return;

            this.Notifies(new List<T>() { obj });
        }
        /// <summary>
        /// 触发通知（批量）
        /// </summary>
        /// <param name="objs"></param>
        public void Notifies<T>(List<T> objs)
            where T : class, new()
        {
            // Forwards to the non-generic IList overload below.
            this.Notifies(objs as System.Collections.IList);
        }
        /// <summary>
        /// For each changed object of a topic type (Modified in the unit of work): the tracked fields of its type whose current value
        /// differs from the original one are written as one operation log of its module, keyed by its key fields, as JSON
        /// {field: [old, new]}; objects with no such change write nothing.
        /// </summary>
        public void Notifies(System.Collections.IList objs)
        {
            if (objs == null)
            {
                return;
            }
            // The context and log processor are resolved once per batch, and every object is
            // looked up in this context, so objects tracked by another context show as Detached
            // and are skipped.
            var context = _unity.Resolve<global::Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>().DataContext;
            var logProcessor = _unity.Resolve<SCM.WMS7.Service.OperationLog.IOperationLogProcessor>();
            foreach (var obj in objs)
            {
                if (obj == null || !IsTopic(obj.GetType()))
                {
                    continue;
                }
                var type = typeMap[obj.GetType()];
                var entry = context.Entry(obj);
                // Only Modified entries are logged; Added, Deleted, Unchanged and Detached objects
                // are skipped. After SaveChanges accepts changes, entries become Unchanged, so
                // notifying must happen before saving.
                if (entry.State != Microsoft.EntityFrameworkCore.EntityState.Modified)
                {
                    continue;
                }
                var changes = new Dictionary<string, object[]>();
                foreach (var field in _fieldModifyConfig[type])
                {
                    // Fields are found by name in the EF model; a configured name with no mapped
                    // property is skipped without error.
                    var property = entry.Metadata.FindProperty(field);
                    if (property == null)
                    {
                        continue;
                    }
                    var oldValue = entry.OriginalValues[property];
                    var newValue = entry.CurrentValues[property];
                    // The static Equals handles nulls on either side, so a change from null to a
                    // value, or back, counts as a difference.
                    if (!Equals(oldValue, newValue))
                    {
                        changes[field] = new[] { oldValue, newValue };
                    }
                }
                // An object whose tracked fields are all unchanged produces no log entry, even
                // though its entry is Modified.
                if (changes.Count == 0)
                {
                    continue;
                }
                // For example, PRICE 10 to 12 and STEP 1 to 2 give "#PRICE#:10->12,#STEP#:1->2",
                // in the order of the configured field list. A null value prints as empty text.
                logProcessor.UdfLog(new SCM.WMS7.Service.OperationLog.UdfOperationInfo
                {
                    BussnessId = GetIdVal(obj, type),
                    OperationModule = ToEnum<SCM.WMS7.Service.OperationLog.OperationModule>((string)((dynamic)this._fieldModifyConfig2[type]).Log.Item1),
                    // The log text names each field as a #key# (the form UdfOperationProcessor reads), then its old and new value.
                    OperationLog = string.Join(",", changes.Select(c => "#" + c.Key + "#:" + c.Value[0] + "->" + c.Value[1]))
                });
            }
        }

        /// <summary>
        /// 字符串转换为枚举
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="str"></param>
        /// <returns></returns>
        public T ToEnum<T>(string str)
        {
            try
            {
                // Enum.Parse here is case-sensitive, so the module names "RATE" and "CONTRACT" in
                // the config must match the enum's member names exactly.
                return (T)Enum.Parse(typeof(T), str);
            }
            catch
            {
                // Any parse failure returns the enum's zero value, so the log is filed under that
                // module instead of throwing.
                return default(T);
            }
        }
        /// <summary>
        /// 获取对象的主键值的字符串
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private string GetIdVal<T>(T obj, Type type)
        {
            var keys = ((dynamic)this._fieldModifyConfig2[type]).KeyFields;
            var pros = new List<string>();
            foreach (var m in keys)
            {
                // The property is looked up on the mapped base type, not the runtime type, so key
                // fields must be declared on the configured class.
                var pro = Quantum.FrameWorkCore.Reflection.ReflectionTool.GetPropertyInfoFromCache(type, m);
                pros.Add(Convert.ToString(pro.GetValue(obj)));
            }
            // For example, a billing_rate_filter with RATE_ID 5 and LINE_ID 2 gives "5|^|2"; a
            // single key field gives just its value.
            return string.Join("|^|", pros);
        }
    }
}
