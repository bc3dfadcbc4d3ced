/*
 * Fills one property of a data object from a configured default rule that names a source table and
 * field. SetDataDefaultByFromTable tries three sources in order: objects the caller already holds
 * (FromOneself), another field of the same object when the rule's table belongs to the same
 * document family (ProcessField), and a row loaded through a repository using a key read from the
 * object. GetFromTableFKvalue handles SKU and receipt-detail sources; any exception from it makes
 * GetFKvalue derive a single key from the rule's table-name prefix instead. Every copied value
 * goes through ChangeType to fit the target property, and the rest are small reflection helpers
 * for decimals, warehouse ids, enum lists and module tables.
 */
using Autofac;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.Common.Configration.Other;
using SCM.Contract.Common.WMS7.Other;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        /// <summary>
        /// Writes the rule's value into prop on data. The call order matters, because FromOneself
        /// and both key helpers may already have assigned the value and then signal that by
        /// returning true or null. A missing source row is not skipped: its null goes through
        /// ChangeType and overwrites the property.
        /// </summary>
        private static void SetDataDefaultByFromTable<T>(T data, PropertyInfo prop, data_default_rule_setting setting, Dictionary<System.Type, object> fromDatas = null)
        {
            if (string.IsNullOrWhiteSpace(setting.FROM_TABLE_NAME) || string.IsNullOrWhiteSpace(setting.FROM_FIELD_NAME))
            {
                //条件设置-取值表或取值字段为空，请先完善设置后保存
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Outbound_001251"));
            }
            // When a caller-supplied object matches FROM_TABLE_NAME and holds a non-null value in
            // FROM_FIELD_NAME, that value is already assigned, so no repository is touched.
            if (FromOneself(data, prop, setting, fromDatas))
            {
                return;
            }
            Dictionary<string, string> keyValuePairs = new Dictionary<string, string>();
            string foreignKey = string.Empty;
            try
            {
                // A null result means ProcessField already copied the value inside data, so there
                // is nothing left to load.
                keyValuePairs = GetFromTableFKvalue<T>(data, setting);
                if (keyValuePairs == null)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any exception lands here, including the business error for source tables that
                // start with neither SKU nor RECEIPT_DETAIL. For example, FROM_TABLE_NAME
                // "SHIPPING_ORDER" always takes this path and gets its key from TABLE_NAME.
                // Exceptions thrown by GetFKvalue itself are not caught.
                LogEx.LogError(ex);
                foreignKey = GetFKvalue(data, setting);
                // GetFKvalue returns null after it has handled the value through ProcessField, so
                // an empty key here means the work is already done.
                if (string.IsNullOrEmpty(foreignKey))
                {
                    return;
                }
            }
            object fromFieldValue = null;
            var unityContext = UnityTool.GetUnityContainer();
            // Only the SKU branch reads keyValuePairs; every other branch uses foreignKey, which
            // stays empty unless the catch path above set it.
            switch (setting.FROM_TABLE_NAME)
            {
                //当规则条件中的取值表存在于此case中，可直接获取取值表指定的字段value；
                #region 入库单相关
                case "RECEIPT":
                    // Header tables are fetched by primary key with GetByID. The child tables
                    // below are queried by parent id and take the first row, and a null query
                    // result falls through ?. to null. GetValueByFieldName returns null for a null
                    // row.
                    fromFieldValue = GetValueByFieldName(unityContext.Resolve<CrudRepository<receipt>>().GetByID(foreignKey), setting.FROM_FIELD_NAME);
                    break;
                case "RECEIPT_ARRIVAL":
                    fromFieldValue = GetValueByFieldName(unityContext.Resolve<CrudRepository<receipt_arrival>>().GetByQuery(x => x.RECEIPT_ID == foreignKey)?.FirstOrDefault(), setting.FROM_FIELD_NAME);
                    break;
                case "RECEIPT_TRANSPORT":
                    fromFieldValue = GetValueByFieldName(unityContext.Resolve<CrudRepository<receipt_transport>>().GetByQuery(x => x.RECEIPT_ID == foreignKey)?.FirstOrDefault(), setting.FROM_FIELD_NAME);
                    break;
                case "RECEIPT_TRADE_PARTNER":
                    fromFieldValue = GetValueByFieldName(unityContext.Resolve<CrudRepository<receipt_trade_partner>>().GetByQuery(x => x.RECEIPT_ID == foreignKey)?.FirstOrDefault(), setting.FROM_FIELD_NAME);
                    break;
                case "RECEIPT_UDF":
                    fromFieldValue = GetValueByFieldName(unityContext.Resolve<CrudRepository<receipt_udf>>().GetByQuery(x => x.RECEIPT_ID == foreignKey)?.FirstOrDefault(), setting.FROM_FIELD_NAME);
                    break;

                #endregion

                #region 出库单相关
                case "SHIPPING_ORDER":
                    fromFieldValue = GetValueByFieldName(unityContext.Resolve<CrudRepository<shipping_order>>().GetByID(foreignKey), setting.FROM_FIELD_NAME);
                    break;
                case "SHIPPING_TRADE_PARTNER":
                    fromFieldValue = GetValueByFieldName(unityContext.Resolve<CrudRepository<shipping_trade_partner>>().GetByQuery(x => x.SHIPPING_ORDER_ID == foreignKey)?.FirstOrDefault(), setting.FROM_FIELD_NAME);
                    break;
                case "SHIPPING_UDF":
                    fromFieldValue = GetValueByFieldName(unityContext.Resolve<CrudRepository<shipping_udf>>().GetByQuery(x => x.SHIPPING_ORDER_ID == foreignKey)?.FirstOrDefault(), setting.FROM_FIELD_NAME);
                    break;
                case "SHIPPING_TRANSPORT":
                    fromFieldValue = GetValueByFieldName(unityContext.Resolve<CrudRepository<shipping_transport>>().GetByQuery(x => x.SHIPPING_ORDER_ID == foreignKey)?.FirstOrDefault(), setting.FROM_FIELD_NAME);
                    break;
                #endregion

                #region 库内移动
                case "INV_OTRANSFER":
                    fromFieldValue = GetValueByFieldName(unityContext.Resolve<CrudRepository<inv_otransfer>>().GetByID(foreignKey), setting.FROM_FIELD_NAME);
                    break;
                #endregion

                #region 出库打包相关
                case "SHIPPING_CONTAINER":
                    fromFieldValue = GetValueByFieldName(unityContext.Resolve<CrudRepository<shipping_container>>().GetByID(foreignKey), setting.FROM_FIELD_NAME);
                    break;
                #endregion

                #region 货主商品
                case "SKU":
                    // Composite key, owner first and SKU second. The dictionary keys are the data
                    // type's declared property names, so the indexers succeed only if those
                    // properties are named exactly SKU_OWNER_ID and SKU_ID. If they are absent the
                    // dictionary is empty and the indexer throws.
                    fromFieldValue = GetValueByFieldName(unityContext.Resolve<CrudRepository<sku>>().GetByID(keyValuePairs["SKU_OWNER_ID"], keyValuePairs["SKU_ID"]), setting.FROM_FIELD_NAME);
                    break;
                #endregion

                #region 出库单详情
                case "SHIPPING_ORDER_DETAIL":
                    fromFieldValue = GetValueByFieldName(unityContext.Resolve<CrudRepository<shipping_order_detail>>().GetByQuery(x => x.SHIPPING_ORDER_ID == foreignKey)?.FirstOrDefault(), setting.FROM_FIELD_NAME);
                    break;
                case "SHIPPING_DETAIL_LOT":
                    fromFieldValue = GetValueByFieldName(unityContext.Resolve<CrudRepository<shipping_detail_lot>>().GetByQuery(x => x.SHIPPING_ORDER_ID == foreignKey)?.FirstOrDefault(), setting.FROM_FIELD_NAME);
                    break;
                case "SHIPPING_DETAIL_UDF":
                    fromFieldValue = GetValueByFieldName(unityContext.Resolve<CrudRepository<shipping_detail_udf>>().GetByQuery(x => x.SHIPPING_ORDER_ID == foreignKey)?.FirstOrDefault(), setting.FROM_FIELD_NAME);
                    break;
                #endregion

                // The message for an unmapped source table is formatted with FROM_FIELD_NAME.
                default:
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Outbound_001254"), setting.FROM_FIELD_NAME));
            }
            // A null fromFieldValue becomes the default of the property type, such as 0 for int or
            // null for int? and string.
            prop.SetValue(data, ChangeType(fromFieldValue, prop.PropertyType));
        }
        /// <summary>
        /// 默认自从的赋值，如果预设方案中赋值的来源表存在于传输数据中，则通过字段名去反射传输数据对象，如果存在，则取值当前字段值，如果不存在，则继续往下面的取来源表数据的逻辑。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data"></param>
        /// <param name="prop">当前规则设置字段对应传输数据的字段</param>
        /// <param name="setting">当前规则设置</param>
        /// <param name="fromDatas">当前传输数据对象</param>
        /// <returns>如果为自从则返回true 否则返回false</returns>
        private static bool FromOneself<T>(T data, PropertyInfo prop, data_default_rule_setting setting, Dictionary<System.Type, object> fromDatas)
        {
            // Matches a caller-supplied object whose runtime type name equals FROM_TABLE_NAME,
            // ignoring case, and copies the named field. Returns false so that loading continues.
            bool flag = false;
            if (fromDatas == null || string.IsNullOrEmpty(setting.FROM_TABLE_NAME))
            {
                return flag;
            }
            // Type names are compared upper-cased, so the entity type receipt matches the table
            // name "RECEIPT". If several keys match, First takes the earliest in dictionary
            // enumeration order.
            if (fromDatas.Any(a=>a.Key.Name.ToUpper()==setting.FROM_TABLE_NAME.ToUpper()))
            {
                var kv = fromDatas.First(f => f.Key.Name.ToUpper() == setting.FROM_TABLE_NAME.ToUpper());
                Type type = kv.Key;
                object obj = kv.Value;
                // GetProperty here is case-sensitive, so FROM_FIELD_NAME must match the property
                // name exactly. An unknown name or a null value counts as not found, so the
                // repository lookup still runs.
                PropertyInfo propertyInfo = type.GetProperty(setting.FROM_FIELD_NAME);
                if (propertyInfo != null && propertyInfo.GetValue(obj) != null)
                {
                    prop.SetValue(data, ChangeType(propertyInfo.GetValue(obj), prop.PropertyType));
                    flag = true;
                }
            }
            return flag;
        }

        /// <summary>
        /// 将string类型的数字转为decimal 无法转换时返回decimal最大值
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static decimal TryParse(string str)
        {
            // Returns decimal.MaxValue as a sentinel for null, empty or unparsable input. For
            // example, "12.5" gives 12.5, while "abc" and "" both give MaxValue. A genuine input
            // equal to MaxValue looks the same as a failure. Parsing follows the current culture.
            decimal intVal;
            if (string.IsNullOrEmpty(str))
            {
                return decimal.MaxValue;
            }
            intVal = default;
            if (!decimal.TryParse(str, out intVal))
            {
                return decimal.MaxValue;
            }
            return intVal;
        }

        /// <summary>
        /// 通过字段名获取取值字段的数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        private static object GetValueByFieldName<T>(T data, string fieldName)
        {
            // A null row yields null, which lets a missing source record flow to ChangeType as a
            // default value.
            if (data == null)
            {
                return null;
            }
            // Uses the static type T rather than the runtime type, so the field must be declared
            // on the entity type passed in.
            var propInfo = typeof(T).GetProperty(fieldName);
            if (propInfo == null)
            {
                //取值表中不存在此字段：{0}
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Outbound_001252"), typeof(T).Name, fieldName));
            }
            return propInfo.GetValue(data);
        }

        /// <summary>
        /// 通过对应取值表的外键，获取对应取值表外键的值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data"></param>
        /// <param name="setting"></param>
        /// <returns></returns>
        private static Dictionary<string, string> GetFromTableFKvalue<T>(T data, data_default_rule_setting setting)
        {
            // Builds the key values for SKU-type or receipt-detail source tables from the data
            // object. It returns null when the value was copied inside the object instead, and
            // throws for any other source table, which sends the caller to GetFKvalue.
            List<string> fkName = new List<string>();
            Dictionary<string, string> v = new Dictionary<string, string>();
            if (setting.FROM_TABLE_NAME.StartsWith("SKU"))
            {
                //如果该字段存在于本单据表中，直接取值
                if (GetTableName("Sku").Contains(setting.TABLE_NAME))
                {
                    ProcessField(data, setting);
                    return null;
                }
                fkName.Add("SKU_OWNER_ID");
                fkName.Add("SKU_ID");
            }
            else if (setting.FROM_TABLE_NAME.StartsWith("RECEIPT_DETAIL"))
            {
                //如果该字段存在于本单据表中，直接取值
                if (GetTableName("Inbound").Contains(setting.TABLE_NAME))
                {
                    ProcessField(data, setting);
                    return null;
                }
                fkName.Add("RECEIPT_ID");
                fkName.Add("LINE_ID");
            }
            else
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Outbound_001254"), setting.FROM_TABLE_NAME));
            }
            PropertyInfo[] properties = typeof(T).GetProperties();
            // Property names are upper-cased before matching, so a property declared as Sku_Id is
            // still picked up here, yet it is stored below under its declared name.
            var props = properties.Where(a => fkName.Contains(a.Name.ToUpper())).ToList();
            foreach (var item in props)
            {
                if (item == null)
                {
                    //{0} 中不存在此外键{1}
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Outbound_001252"), setting.TABLE_NAME, string.Join(",", fkName.ToArray())));
                }
                // A key property that exists but holds null is a configuration error, so it throws
                // instead of returning a partial key.
                object fk = item.GetValue(data);
                if (fk == null)
                {
                    //{0} 中的外键{1}为空
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Outbound_001253"), setting.TABLE_NAME, string.Join(",", fkName.ToArray())));
                }
                // When the data type has neither key property, the loop never runs and an empty,
                // non-null dictionary is returned.
                v.Add(item.Name, fk.ToString());
            }
            return v;
        }

        /// <summary>
        /// 通过对应的取值表，获取对应取值主键的值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data"></param>
        /// <param name="setting"></param>
        /// <returns></returns>
        private static string GetFKvalue<T>(T data, data_default_rule_setting setting)
        {

            // Picks the key property from the rule's own table prefix: RECEIPT maps to RECEIPT_ID,
            // SHIPPING to SHIPPING_ORDER_ID and INV to OTRANSFER_ID. For example, TABLE_NAME
            // "SHIPPING_UDF" that is not in the outbound or shipping-container sets resolves to
            // SHIPPING_ORDER_ID. A null return tells the caller the value was already copied.
            string fk = string.Empty;
            if (setting.TABLE_NAME.StartsWith("RECEIPT"))
            {
                //如果该字段存在于本单据表中，直接取值
                if (GetTableName("Inbound").Contains(setting.TABLE_NAME))
                {
                    ProcessField(data, setting);
                    return null;
                }
                fk = "RECEIPT_ID";
            }
            else if (setting.TABLE_NAME.StartsWith("SHIPPING"))
            {
                //如果该字段存在于本单据表中，直接取值
                if (GetTableName("Outbound").Contains(setting.TABLE_NAME) || GetTableName("ShippingContainer").Contains(setting.TABLE_NAME))
                {
                    ProcessField(data, setting);
                    return null;
                }
                fk = "SHIPPING_ORDER_ID";
            }
            else if (setting.TABLE_NAME.StartsWith("INV"))
            {
                //如果该字段存在于本单据表中，直接取值
                if (GetTableName("InvOtransfer").Contains(setting.TABLE_NAME))
                {
                    ProcessField(data, setting);
                    return null;
                }
                fk = "OTRANSFER_ID";
            }
            else
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Outbound_001254"), setting.TABLE_NAME));
            }
            // The lookup is case-sensitive, so the data type must declare the key property with
            // exactly this upper-case name.
            PropertyInfo propInfo = typeof(T).GetProperty(fk);
            if (propInfo == null)
            {
                //%1中不存在此外键%2
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Outbound_001252"), setting.TABLE_NAME, fk));
            }
            object data_fk = propInfo.GetValue(data);
            if (data_fk == null)
            {
                //%1中的外键%2为空
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Outbound_001253"), setting.TABLE_NAME, fk));
            }
            // The key is returned as text, whatever the property type, because the repositories
            // compare it against string id columns.
            return data_fk.ToString();
        }

        /// <summary>
        /// 通过字段名获取相应的数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data"></param>
        /// <param name="setting"></param>
        private static void ProcessField<T>(T data, data_default_rule_setting setting)
        {
            // Copies FROM_FIELD_NAME into FIELD_NAME on the same object, treating both as
            // properties of T. Unlike SetDataDefaultByFromTable, it only fills a target that is
            // null or has empty text, and it leaves the target untouched when the source is null.
            PropertyInfo propInfo = typeof(T).GetProperty(setting.FIELD_NAME);
            if (propInfo == null)//没有根据单据表名获取到字段信息，表中的字段名不存在此字段，请检查设置
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Outbound_001251"), typeof(T).Name, setting.FIELD_NAME));
            }
            object data_Value = propInfo.GetValue(data);
            // An existing value whose ToString is non-empty is kept, so for example a target
            // already holding 0 is not replaced.
            if (data_Value != null && !string.IsNullOrEmpty(data_Value.ToString()))
            {
                return;
            }
            PropertyInfo prop2 = typeof(T).GetProperty(setting.FROM_FIELD_NAME);
            if (prop2 == null)//没有根据取值表名获取到字段信息，表中的字段名不存在此字段，请检查设置
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Outbound_001251"), typeof(T).Name, setting.FROM_FIELD_NAME));
            }
            object fromValue = prop2.GetValue(data);
            if (fromValue == null)
            {
                return;
            }
            propInfo.SetValue(data, ChangeType(fromValue, propInfo.PropertyType));
        }

        /// <summary>
        /// 通过单据类型获取表名
        /// </summary>
        private static HashSet<string> GetTableName(string ordertype)
        {
            // A new set is built on every call. Names are upper-cased, which is why callers
            // compare upper-case table names against it.
            return new HashSet<string>(DDLHelper.GetTableByOrderType(ordertype).Select(s => s.Name.ToUpper()));
        }
        /// <summary>
        /// 类型转换
        /// </summary>
        private static object ChangeType(object value, Type type)
        {
            // Turns value into something assignable to type, falling back to a default instead of
            // throwing. Nullable targets count as value types, and Activator.CreateInstance
            // returns null for them, so null into int? gives null while null into int gives 0.
            if (value == null)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            if (value.GetType() == type)
            {
                return value;
            }
            if (type == typeof(string))
            {
                return value.ToString();
            }
            // Non-string reference targets receive null whenever the value's type differs exactly.
            if (!type.IsValueType)
            {
                return null;
            }
            int intR;
            // Targets are recognised by a substring of the type's full name, so a Nullable<Int32>
            // target also enters this branch. The checks run in the order written, and the first
            // name match whose parse succeeds wins.
            if ((type.FullName.IndexOf(nameof(Int32)) > 0) && int.TryParse(value.ToString(), out intR))
            {
                return intR;
            }
            decimal decimalR;
            // Parsing works on value.ToString(). For example, "4.2" into an int target fails
            // int.TryParse, matches none of the later names, and ends at the final default, 0.
            if ((type.FullName.IndexOf(nameof(Decimal)) > 0) && decimal.TryParse(value.ToString(), out decimalR))
            {
                return decimalR;
            }
            DateTime dateR;
            // DateTime.TryParse follows the current culture, so the same text can parse
            // differently on servers with other regional settings.
            if ((type.FullName.IndexOf(nameof(DateTime)) > 0) && DateTime.TryParse(value.ToString(), out dateR))
            {
                return dateR;
            }
            bool boolR;
            if ((type.FullName.IndexOf(nameof(Boolean)) > 0) && bool.TryParse(value.ToString(), out boolR))
            {
                return boolR;
            }
            char charR;
            if ((type.FullName.IndexOf(nameof(Char)) > 0) && char.TryParse(value.ToString(), out charR))
            {
                return charR;
            }
            sbyte sbyteR;
            if ((type.FullName.IndexOf(nameof(SByte)) > 0) && sbyte.TryParse(value.ToString(), out sbyteR))
            {
                return sbyteR;
            }
            byte byteR;
            if ((type.FullName.IndexOf(nameof(Byte)) > 0) && byte.TryParse(value.ToString(), out byteR))
            {
                return byteR;
            }
            Int16 Int16R;
            if ((type.FullName.IndexOf(nameof(Int16)) > 0) && Int16.TryParse(value.ToString(), out Int16R))
            {
                return Int16R;
            }
            UInt16 UInt16R;
            if ((type.FullName.IndexOf(nameof(UInt16)) > 0) && UInt16.TryParse(value.ToString(), out UInt16R))
            {
                return UInt16R;
            }
            UInt32 UInt32R;
            if ((type.FullName.IndexOf(nameof(UInt32)) > 0) && UInt32.TryParse(value.ToString(), out UInt32R))
            {
                return UInt32R;
            }
            Int64 Int64R;
            if ((type.FullName.IndexOf(nameof(Int64)) > 0) && Int64.TryParse(value.ToString(), out Int64R))
            {
                return Int64R;
            }
            UInt64 UInt64R;
            if ((type.FullName.IndexOf(nameof(UInt64)) > 0) && UInt64.TryParse(value.ToString(), out UInt64R))
            {
                return UInt64R;
            }
            float floatR;
            if ((type.FullName.IndexOf(nameof(Single)) > 0) && float.TryParse(value.ToString(), out floatR))
            {
                return floatR;
            }
            double doubleR;
            if ((type.FullName.IndexOf(nameof(Double)) > 0) && double.TryParse(value.ToString(), out doubleR))
            {
                return doubleR;
            }
            // Reached when no name matched or every matching parse failed. It returns the type's
            // default value rather than signalling an error.
            return Activator.CreateInstance(type);
        }

        /// <summary>
        /// 自动将WH_ID赋值为当前仓库
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <param name="whGid"></param>
        public static void AutoFillWhId<T>(T entity, string whGid)
        {
            // Sets WH_ID only when the property exists and is null or empty, so an explicitly
            // supplied warehouse is kept. The assignment passes a string, so WH_ID must accept a
            // string.
            PropertyInfo prop = typeof(T).GetProperty("WH_ID");
            if (prop != null)
            {
                var propValue = prop.GetValue(entity);
                if (propValue == null || string.IsNullOrEmpty(propValue.ToString()))
                {
                    prop.SetValue(entity, whGid);
                }
            }
        }

        /// <summary>
        /// Returns an empty list for a non-enum T. Each item's description is the member's
        /// Description attribute text, or else its name, passed through C.R as a resource key.
        /// </summary>
        public static List<EnumItem> GetEnumItems<T>()
        {
            List<EnumItem> list = new List<EnumItem>();
            System.Type enumType = typeof(T);
            if (!enumType.IsEnum)
            {
                return list;
            }
            string[] names = Enum.GetNames(enumType);
            foreach (string name in names)
            {
                string des = string.Empty;

                object[] objAttrs = enumType.GetField(name).GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), true);
                if (objAttrs != null && objAttrs.Length > 0)
                {
                    des = (objAttrs[0] as System.ComponentModel.DescriptionAttribute).Description;
                }
                else
                {
                    des = name;
                }

                // The boxed enum is unboxed to int, which only works when the enum's underlying
                // type is int. Members that share a value each get their own entry, because the
                // list is built from names.
                list.Add(new EnumItem() { Code = name, Value = (int)Enum.Parse(enumType, name), Descprtion = Quantum.FrameWorkCore.WebUI.C.R(des) });
            }
            return list;
        }
        /// <summary>
        /// Lists members that do not carry an EnumAttribute with IsIgnore set. Members without the
        /// attribute are kept, and these items get no description.
        /// </summary>
        public static List<EnumItem> GetNoIgnoreEnumItems<T>()
        {
            List<EnumItem> list = new List<EnumItem>();
            System.Type enumType = typeof(T);
            if (!enumType.IsEnum)
            {
                return list;
            }
            string[] names = Enum.GetNames(enumType);
            foreach (string name in names)
            {
                bool IsIgnore = false;

                object[] objAttrs = enumType.GetField(name).GetCustomAttributes(typeof(SCM.Contract.Common.WMS7.Other.EnumAttribute), true);
                if (objAttrs != null && objAttrs.Length > 0)
                {
                    IsIgnore = (objAttrs[0] as SCM.Contract.Common.WMS7.Other.EnumAttribute).IsIgnore;
                }
                else
                {
                    IsIgnore = false;
                }

                if (!IsIgnore)
                {
                    list.Add(new EnumItem() { Code = name, Value = (int)Enum.Parse(enumType, name) });
                }
            }
            return list;
        }
        public static List<SCM.Contract.Common.Configration.Other.Table> GetModuleTable(string module)
        {
            // Each table id of the module becomes a Table whose display name is the id looked up
            // through C.R. Its fields come from the edit DTO type that GetDtoType returns for that
            // id, with each column key mapped to FieldId and its value to FieldName.
            return GetAllModuleTable()[module].Select(s => new SCM.Contract.Common.Configration.Other.Table() { TableId = s, TableName = Quantum.FrameWorkCore.WebUI.C.R(s), Fields = DDLHelper.GetTableColumnByEditDTO(GetDtoType(s), true, true).Select(a => new SCM.Contract.Common.Configration.Other.Field() { FieldId = a.Key, FieldName = a.Value }).ToList() }).ToList();
        }
    }
}
