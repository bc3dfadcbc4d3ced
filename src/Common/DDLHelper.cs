/*
 * Maps table names, business types and order types to model or DTO types, and uses reflection to
 * turn their public properties into name-to-label dictionaries and field lists. Table names are
 * resolved to types either through fixed switch tables or through case-insensitive Type.GetType
 * lookups over set namespaces and assemblies. The property sets then go through the same chain:
 * drop virtual or nested-type properties, FilterKeywords, FilterColumns, then keep a name only
 * when R() on it gives a non-empty value that differs from the name. GetUdfResource can override
 * labels with rows from SCMConfigrationClinet. All members are static and stateless, except the
 * instance DtoMapping table that the constructor fills once.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DTO.Udf;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;


namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 自定义DDL帮助类
    /// </summary>
    public class DDLHelper
    {
        /// <summary>
        /// Key-to-types table filled once in the constructor and never replaced afterwards; keys
        /// are upper-case and looked up with the default case-sensitive comparer.
        /// </summary>
        private readonly Dictionary<string, Type[]> dtoMapping;
        /// <summary>
        /// Exposes the constructor's dictionary itself, not a copy, so anything a caller changes in
        /// it is seen by every later reader of this instance.
        /// </summary>
        public Dictionary<string, Type[]> DtoMapping
        {
            get { return dtoMapping; }
        }
        /// <summary>
        /// Builds the mapping in one pass; each key may be added only once, because Dictionary.Add
        /// throws on a duplicate key and the constructor would then fail. Inside each array the
        /// order matters to GetFiledInfo, which takes the first type that has the property.
        /// </summary>
        public DDLHelper()
        {
            //添加dtomapping对应表基础数据
            Dictionary<string, Type[]> typeMapping = new Dictionary<string, Type[]>();
            //定义类型对应的商品表
            typeMapping.Add("SKU", new Type[] { typeof(sku), typeof(sku_rule), typeof(sku_udf), typeof(sku_barcode), typeof(sku_alias) });
            typeMapping.Add("LOCATION", new Type[] { typeof(location) });

            // The edit-DTO key and the table key are given two separate arrays with the same five
            // types in the same order, so both keys resolve a field name the same way.
            typeMapping.Add("SHIPPINGORDEREDITDTO", new Type[] { typeof(shipping_order), typeof(shipping_trade_partner), typeof(shipping_udf), typeof(shipping_transport), typeof(v_shipping_list) });
            typeMapping.Add("SHIPPING_ORDER", new Type[] { typeof(shipping_order), typeof(shipping_trade_partner), typeof(shipping_udf), typeof(shipping_transport), typeof(v_shipping_list) });

            // The receipt keys repeat the shipping pattern: two keys, identical six-type lists,
            // with the v_receipt_list view checked last.
            typeMapping.Add("RECEIPTEDITDTO", new Type[] { typeof(receipt), typeof(receipt_arrival), typeof(receipt_transport), typeof(receipt_trade_partner), typeof(receipt_udf), typeof(v_receipt_list) });
            typeMapping.Add("RECEIPT", new Type[] { typeof(receipt), typeof(receipt_arrival), typeof(receipt_transport), typeof(receipt_trade_partner), typeof(receipt_udf), typeof(v_receipt_list) });

            typeMapping.Add("CUSTOMER", new Type[] { typeof(customer) });
            typeMapping.Add("VENDOR", new Type[] { typeof(vendor) });

            typeMapping.Add("LOT_ATTRIBUTE", new Type[] { typeof(lot_attribute) });
            typeMapping.Add("ELECTRONIC_BOOK", new Type[] { typeof(electronic_book) });
            typeMapping.Add("ASSEMBLYORDEREDITDTO", new Type[] { typeof(assembly_order)});
            typeMapping.Add("DISASSEMBLYORDEREDITDTO", new Type[] { typeof(disassembly_order)});
            typeMapping.Add("VASORDEREDITDTO", new Type[] { typeof(vas_order)});
            typeMapping.Add("INVMOVEEDITDTO", new Type[] { typeof(inv_move)});
            typeMapping.Add("INVTRANSFEREDITDTO", new Type[] { typeof(inv_transfer)});
            typeMapping.Add("INVOTRANSFEREDITDTO", new Type[] { typeof(inv_otransfer)});
            typeMapping.Add("VASCHARGEEDITDTO", new Type[] { typeof(vas_charge)});
            typeMapping.Add("INVCOUNTEDITDTO", new Type[] { typeof(inv_count)});
            typeMapping.Add("LOADORDEREDITDTO", new Type[] { typeof(load_order)});




            // Assigned only after every Add has succeeded, so the field is never seen half-filled.
            dtoMapping = typeMapping;
        }
        /// <summary>
        /// 获取指定字段对应DTO的字段名和字段类型信息
        /// </summary>
        /// <param name="field"></param>
        /// <param name="oraTypes"></param>
        /// <returns></returns>
        public DDLInfoDTO GetFiledInfo(string field,params Type[] oraTypes)
        {
            // A null type array or an empty field name gives null, the same result as "not found",
            // so callers cannot tell the two apart.
            if (oraTypes == null || string.IsNullOrEmpty(field)) return null;
            // Types are tried in array order and the first type with a public property of exactly
            // that name wins. For example, with the SKU mapping a name present on both sku and
            // sku_udf resolves to sku.
            foreach (var oraType in oraTypes)
            {
                var fieldInfo = oraType.GetProperty(field);
                if (fieldInfo != null)
                    return new DDLInfoDTO { Table= oraType,Field= fieldInfo };
            }
            return null;
        }
        /// <summary>
        /// 根据表名数组返回字典
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> GetTableDic(string[] tableNames)
        {
            // A null array gives an empty dictionary instead of throwing, so callers can enumerate
            // the result without a null check.
            if (tableNames == null)
            {
                return new Dictionary<string, string>();
            }

            // Each table name becomes a key whose value is R() of that name; a repeated or null
            // table name makes ToDictionary throw.
            return tableNames.ToDictionary(n => n,
                n => n.R());
        }
        /// <summary>
        /// 根据表名获得对应的对象并返回该对象的属性资源Key
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetTableColumnDic(string tableName, bool isExclude = true, params string[] coulums)
        {
            // Uses the two Utility types as excluded property types and passes no forced
            // properties. With isExclude false and no columns given, FilterColumns returns
            // nothing, so the dictionary is empty.
            return GetTableColumnDic(tableName, new Type[] { Utility.DecimalType, Utility.NullableDecimalType }, null, isExclude, coulums);
        }


        /// <summary>
        /// 根据表名获得对应为tableName分组的列名
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="includePropNames"></param>
        /// <param name="coulums"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetTableColumnDicAppointProps(string tableName, params string[] includeProps)
        {
            // Runs in exclude mode with no column list, so FilterColumns drops nothing. The listed
            // includeProps are added back even when the keyword or type filter removed them, e.g.
            // a forced CREATED_DATE.
            return GetTableColumnDic(tableName, new Type[] { Utility.DecimalType, Utility.NullableDecimalType }, includeProps, true);
        }


        /// <summary>
        /// 根据表名获得对应的对象并返回该对象的属性资源Key
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetTableColumnDic(string tableName, Type[] excludeTypes, string[] includePropNames, bool isExclude=true, params string[] coulums)
        {
            // On any failure to resolve the name the empty dictionary is returned, never null.
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(tableName))
            {
                // The model type name is built from the lower-cased table name. Because ignoreCase
                // is true and throwOnError is false, "RECEIPT" finds the receipt class, and an
                // unknown name gives null instead of an exception.
                var oType = Type.GetType(@"SCM.WMS7.Model.Models." + tableName.ToLower() + ",SCM.WMS7.Model", false, true);
                // Activator.CreateInstance needs a public parameterless constructor on the model
                // type; the instance is used only to read its runtime type.
                var o = oType == null ? null : Activator.CreateInstance(oType);
                if (o != null)
                {

                    // Any property with a virtual getter or setter is dropped; pros stays a lazy
                    // query over the single GetProperties array, so later filters work on the same
                    // PropertyInfo objects.
                    var pros = o.GetType().GetProperties().Where(n => !n.GetAccessors().Any(m => m.IsVirtual));

                    //获取必须包含的属性
                    List<PropertyInfo> includeProps = null;
                    // Forced properties are taken from the set before the keyword and column
                    // filters run, so they survive those filters and can be re-added below.
                    if (includePropNames != null)
                        includeProps = pros.Where(n => includePropNames.Contains(n.Name)).ToList();

                    // Removes the audit and id-style names and, when excludeTypes is non-empty,
                    // any property whose type is one of them.
                    pros = FilterKeywords(pros,excludeTypes);
                    // isExclude true removes the listed columns; false keeps only them.
                    pros = FilterColumns(pros, isExclude, coulums);

                    // Only runs when the caller named forced properties.
                    if(includeProps !=null)
                    {
                        // Materialising into a List is what makes the cast on the Add line below
                        // valid; on the lazy query that cast would throw.
                        pros = pros.ToList();
                        foreach (var includeProp in includeProps)
                        {
                            // Contains compares PropertyInfo references from the same
                            // GetProperties call, so a forced property already present is not
                            // added twice; a second copy would make dictionary.Add throw.
                            if (!pros.Contains(includeProp))
                                ((List<PropertyInfo>)pros).Add(includeProp);
                        }
                    }

                    // Only properties whose R() result is non-empty and differs from the property
                    // name become entries. For example, a name for which R() gives the name back
                    // is left out.
                    foreach (var item in pros)
                    {
                        string v = item.Name.R();
                        if ((!string.IsNullOrEmpty(v)) && v != item.Name)
                            dictionary.Add(item.Name, v);
                    }

                }
            }
            return dictionary;
        }


        /// <summary>
        /// 获取表所有字段字典，不过滤标准字段
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="isFillEmpty"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetNotFilterKeywordsColumnDic(string tableName, bool isFillEmpty = false)
        {
            // Unlike GetTableColumnDic, no keyword, type or column filter is applied here; only
            // virtual-accessor properties are removed.
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(tableName))
            {
                // Same case-insensitive, non-throwing model lookup as in GetTableColumnDic; an
                // unknown table gives an empty dictionary.
                var oType = Type.GetType(@"SCM.WMS7.Model.Models." + tableName.ToLower() + ",SCM.WMS7.Model", false, true);
                var o = oType == null ? null : Activator.CreateInstance(oType);
                if (o != null)
                {
                    var pros = o.GetType().GetProperties().Where(n => !n.GetAccessors().Any(m => m.IsVirtual));
                    // The empty entry is added only when the type has at least one non-virtual
                    // property, so an empty type never produces a lone blank pair.
                    if (isFillEmpty && pros.Count() > 0)
                    {
                        // No property name can be empty, so this key never clashes with the
                        // entries added below.
                        dictionary.Add(string.Empty, string.Empty);
                    }
                    // Same rule as elsewhere: keep a property only when R() gives a non-empty
                    // value that differs from its name.
                    foreach (var item in pros)
                    {
                        string v = item.Name.R();
                        if ((!string.IsNullOrEmpty(v)) && v != item.Name)
                            dictionary.Add(item.Name, v);
                    }

                }
            }
            return dictionary;
        }

        /// <summary>
        /// 获取字段类型
        /// </summary>
        /// <param name="field"></param>
        /// <param name="fieldProps"></param>
        /// <returns></returns>
        public static SCM.WMS7.DTO.Other.ConstraintFiledType GetFieldType(string field, List<PropertyInfo> fieldProps)
        {
            // Match by exact, case-sensitive name; the first matching property in list order is
            // used.
            var fieldProp = fieldProps.FirstOrDefault(n => n.Name == field);
            if (fieldProp != null)
            {
                // The date test runs first, so a type that Utility reports as both date and number
                // is classed as DATE.
                if(Utility.IsDateTime(fieldProp.PropertyType))
                {
                    return SCM.WMS7.DTO.Other.ConstraintFiledType.DATE;
                }
                else if(Utility.IsDecimal(fieldProp.PropertyType) || Utility.IsInteger(fieldProp.PropertyType))
                {
                    return SCM.WMS7.DTO.Other.ConstraintFiledType.NUMBER;

                }
            }

            // Reached both for an unknown field name and for any type that is neither date nor
            // number, so STRING is also the "not found" result.
            return SCM.WMS7.DTO.Other.ConstraintFiledType.STRING;
        }

        /// <summary>
        /// 获取数据库表对应的字段信息
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public static List<PropertyInfo> GetTableColumns(string tableName)
        {
            // Null or empty names skip the lookup and fall through to the empty list.
            if (!string.IsNullOrEmpty(tableName))
            {
                // Same namespace-and-assembly pattern as the dictionary methods, so any table that
                // GetTableColumnDic accepts also resolves here.
                var oType = Type.GetType(@"SCM.WMS7.Model.Models." + tableName.ToLower() + ",SCM.WMS7.Model", false, true);
                var o = oType == null ? null : Activator.CreateInstance(oType);
                if (o != null)
                {

                    // Returns the non-virtual properties unfiltered; GetTableColumnDicByType does
                    // its own type and column filtering on this list.
                    return o.GetType().GetProperties().Where(n => !n.GetAccessors().Any(m => m.IsVirtual)).ToList();

                }
            }
            // An unknown table yields an empty list, never null.
            return new List<PropertyInfo>();
        }

        /// <summary>
        /// 获取Dto对应的字段信息
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public static List<PropertyInfo> GetDtoColumns(string tableName)
        {
            // Resolution goes through GetDtoType, so the name is matched against DTO namespaces,
            // not model classes.
            if (!string.IsNullOrEmpty(tableName))
            {
                // A DTO type without a public parameterless constructor makes CreateInstance throw
                // here instead of returning an empty list.
                var dtoType = GetDtoType(tableName);
                var o = dtoType == null ? null : Activator.CreateInstance(dtoType);
                if (o != null)
                {

                    // The same virtual-accessor filter as for model tables.
                    return o.GetType().GetProperties().Where(n => !n.GetAccessors().Any(m => m.IsVirtual)).ToList();

                }
            }
            return new List<PropertyInfo>();
        }

        /// <summary>
        /// 获取表名对应的dto类型
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public static Type GetDtoType(string tableName)
        {
            //判断编辑型的dto
            Type targetType = Type.GetType($@"SCM.WMS7.DTO.Edit.{tableName.ToLower()},SCM.WMS7.DTO", false, true);
            // The lookups run in a fixed order and stop at the first hit: Edit, then Query, then
            // Other namespaces, each tried against the listed assemblies. For example,
            // "ReceiptEditDTO" becomes "SCM.WMS7.DTO.Edit.receipteditdto,SCM.WMS7.DTO" and, with
            // ignoreCase, matches regardless of casing. tableName must be non-null because ToLower
            // is called on it with no guard.
            if (targetType == null)
            {
                targetType = Type.GetType($@"SCM.WMS7.DTO.Edit.{tableName.ToLower()},SCM.Contract.WMS7", false, true);
            }
            if (targetType == null)
            {
                targetType = Type.GetType($@"SCM.WMS7.DTO.Edit.{tableName.ToLower()},SCM.Contract.Common", false, true);
            }
            if (targetType == null)
            {
                // Query DTOs are tried only after every Edit attempt fails, so an Edit type with
                // the same name always shadows a Query type.
                targetType = Type.GetType($@"SCM.WMS7.DTO.Query.{tableName.ToLower()},SCM.WMS7.DTO", false, true);
            }
            if (targetType == null)
            {
                targetType = Type.GetType($@"SCM.WMS7.DTO.Query.{tableName.ToLower()},SCM.Contract.WMS7", false, true);
            }
            if (targetType == null)
            {
                targetType = Type.GetType($@"SCM.WMS7.DTO.Query.{tableName.ToLower()},SCM.Contract.Common", false, true);
            }
            if (targetType == null)
            {
                // The Other namespace is tried against two assemblies only; a name that resolves
                // in none of them returns null.
                targetType = Type.GetType($@"SCM.WMS7.DTO.Other.{tableName.ToLower()},SCM.WMS7.DTO", false, true);
            }
            if (targetType == null)
            {
                targetType = Type.GetType($@"SCM.WMS7.DTO.Other.{tableName.ToLower()},SCM.Contract.WMS7", false, true);
            }
            // Null means no candidate matched; callers such as GetType then fall back to the model
            // namespace.
            return targetType;
        }

        /// <summary>
        /// 获取模型类型
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public static Type GetClassType(string className)
        {
            //判断编辑型的dto
            Type targetType = Type.GetType($@"{className},SCM.WMS7.DTO", false, true);
            // className must already carry its namespace, since only the assembly is appended;
            // assemblies are tried in order and matching ignores case.
            if (targetType == null)
            {
                targetType = Type.GetType($@"{className},SCM.Contract.WMS7", false, true);
            }
            if (targetType == null)
            {
                targetType = Type.GetType($@"{className},SCM.Contract.Common", false, true);
            }
            if (targetType == null)
            {
                // The model assembly is the last resort, so a DTO-side type with the same full
                // name takes precedence.
                targetType = Type.GetType($@"{className},SCM.WMS7.Model", false, true);
            }

            // Null when none of the four assemblies holds the type.
            return targetType;
        }


        /// <summary>
        /// 生成DTO查询计费方式时，添加一个当前计费方式属性
        /// </summary>
        /// <param name="dictionary"></param>
        /// <returns></returns>
        public static Dictionary<string, string> AddCurrentTime(Dictionary<string, string> dictionary)
        {
            // A null dictionary is passed back unchanged as null.
            if (dictionary != null)
            {
                //添加当前计费方式属性
                dictionary.Add(BillingPriceMethodDTO.CURRENT_TIME_PERIOD, BillingPriceMethodDTO.CURRENT_TIME_PERIOD.R());
            }
            // The same instance is returned after being changed in place. Calling this twice on
            // one dictionary throws, because the key is already there.
            return dictionary;
        }
        /// <summary>
        /// Builds a label dictionary straight from a property list, with no keyword filtering; a
        /// null list gives either an empty dictionary or one holding only the blank pair.
        /// </summary>
        private static Dictionary<string, string> ColumnsToDic(List<PropertyInfo> props,bool includeEmpty=false)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            // The blank pair goes in first so it sits ahead of all property entries in enumeration
            // order.
            if (includeEmpty)
            {
                dictionary.Add(string.Empty, string.Empty);
            }
            if (props != null)
            {
                foreach (var prop in props)
                {
                    var v = prop.Name.R();
                    // A property is kept only when R() gives a non-empty value that differs from
                    // its name.
                    if (!string.IsNullOrEmpty(v) && v != prop.Name)
                        dictionary.Add(prop.Name, v);
                }
            }
            return dictionary;
        }

        /// <summary>
        /// GetType
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public static Type GetType(string tableName)
        {
            // Null or empty input returns null, which also keeps GetDtoType from calling ToLower
            // on null.
            if (!string.IsNullOrEmpty(tableName))
            {
                //优先查询dto
                var o = GetDtoType(tableName);
                // The DTO lookup wins; the model class is tried only when no Edit, Query or Other
                // DTO has this name.
                if (o == null)
                {
                    o = Type.GetType(@"SCM.WMS7.Model.Models." + tableName.ToLower() + ",SCM.WMS7.Model", false, true);
                }
                // For example, "receipt" gives the model receipt class unless one of the DTO
                // namespaces also has a type named receipt.
                return o;

            }
            return null;
        }

        /// <summary>
        /// Case-sensitive match on two business types; any other value, including null, returns
        /// null rather than an empty array.
        /// </summary>
        public static Type[] GetMultipointCarryType(string businessType)
        {
            switch (businessType)
            {
                case "DeviceInteractiveTask":
                    return new Type[] { typeof(device_interactive_task) };
                case "DeviceInteractiveTaskDetail":
                    return new Type[] { typeof(device_interactive_task_detail) };
                default:
                    return null;
            }
        }


        /// <summary>
        /// 获取计费业务单据类型
        /// </summary>
        /// <param name="BusunessType"></param>
        /// <returns></returns>
        public static Type GetBillingBusunessType(string BusunessType)
        {
            // Explicit names map straight to view or model types; for example "Inbound" gives the
            // receipt list view rather than the receipt table.
            switch (BusunessType)
            {
                case "Inbound":
                    return typeof(v_receipt_list);
                case "Outbound":
                    return typeof(v_shipping_list);
                case "Movement":
                    return typeof(inv_move);
                case "Transfer":
                    return typeof(inv_transfer);
                case "Otransfer":
                    return typeof(inv_otransfer);
                case "InvCount":
                    return typeof(inv_count);
                case "Rental":
                    return typeof(billing_rent);
                case "Vas":
                    return typeof(vas_charge);
                case "AssemblyOrder":
                    return typeof(assembly_order);
                case "DisassemblyOrder":
                    return typeof(disassembly_order);
                case "VasOrder":
                    return typeof(vas_order);
                case "OGReport":
                    return typeof(og_report);
                case "LoadOrder":
                    return typeof(load_order);
                default:
                    // Any unlisted business type is looked up as a model class of that name across
                    // the four assemblies through GetClassType; an unknown name ends as null.
                    return GetClassType("SCM.WMS7.Model.Models." + BusunessType);
            }
        }



        /// <summary>
        /// 根据单据类型获取对应表
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public static Type[] GetTableByOrderType(string ordertype)
        {
            // Returns only the order type's own tables, without parent header or sku tables;
            // GetFromTableByOrderType is the wider counterpart for the same keys.
            switch (ordertype)
            {
                case "Inbound":
                    return new Type[]{
                        typeof(receipt),
                        typeof(receipt_arrival),
                        typeof(receipt_transport),
                        typeof(receipt_trade_partner),
                        typeof(receipt_udf)
                        };
                // The detail case holds only the three detail tables, not the receipt header.
                case "InboundDetail":
                    return new Type[]{
                        typeof(receipt_detail),
                        typeof(receipt_detail_lot),
                        typeof(receipt_detail_udf)
                        };
                case "ReceiveDetail":
                    return new Type[]{
                        typeof(receipt_detail_history)};
                case "Outbound":
                    return new Type[]{
                        typeof(shipping_order),
                        typeof(shipping_trade_partner),
                        typeof(shipping_udf),
                        typeof(shipping_transport) };
                case "OutboundDetail":
                    return new Type[]{
                        typeof(shipping_order_detail),
                        typeof(shipping_detail_lot),
                        typeof(shipping_detail_udf)
                        };
                case "InvOtransfer":
                    return new Type[]{typeof(inv_otransfer)};
                case "InvOtransferDetail":
                    return new Type[]{typeof(inv_otransfer_detail)};
                case "InventoryHistory":
                    return new Type[]{typeof(inventory_history)};
                case "ShippingContainer":
                    return new Type[]{typeof(shipping_container)};
                case "Sku":
                    // Shares the four-type list from GetFromSkuTable, which leaves out
                    // sku_barcode, unlike the SKU entry in DtoMapping.
                    return GetFromSkuTable();
                case "AllocationDetail":
                    return new Type[]{typeof(shipping_pick_detail)};
                case "StockupDetail":
                    return new Type[]{typeof(shipping_stockup_detail)};
                case "Qc":
                    return new Type[]{typeof(qc)};
                case "QcDetail":
                    return new Type[]{typeof(qc_detail)};
                // The key is matched exactly as spelled here, so callers must pass
                // "PutwawyTaskDetail".
                case "PutwawyTaskDetail":
                    return new Type[]{typeof(putaway_task_detail)};
                case "SkuRelatedVendor":
                    return new Type[]{typeof(sku_related_vendor)};
                case "ShippingDetailHistory":
                    return new Type[] { typeof(shipping_detail_history) };
                // Unknown order types give null, not an empty array; callers must check before
                // enumerating.
                default:
                    return null;
            }
        }
        /// <summary>
        /// A new array on every call, so callers may change it without affecting other callers.
        /// </summary>
        public static Type[] GetFromSkuTable()
        {
            return new Type[]{
                        typeof(sku),
                        typeof(sku_udf),
                        typeof(sku_alias),
                        typeof(sku_rule)
                        };
        }
        /// <summary>
        /// The five receipt header tables, in the same order as the Inbound case.
        /// </summary>
        public static Type[] GetFromReceiptTable()
        {
            return new Type[] {   typeof(receipt),
                        typeof(receipt_arrival),
                        typeof(receipt_transport),
                        typeof(receipt_trade_partner),
                        typeof(receipt_udf) };
        }
        /// <summary>
        /// The three receipt detail tables, without the header.
        /// </summary>
        public static Type[] GetFromReceiptDetailTable()
        {
            return new Type[]{
                        typeof(receipt_detail),
                        typeof(receipt_detail_lot),
                        typeof(receipt_detail_udf)
                        };
        }
        public static Type[] GetFromReceiptDetailHistoryTable()
        {
            return new Type[]{
                        typeof(receipt_detail_history)};
        }
        public static Type[] GetFromPutawayDetailTable()
        {
            return new Type[]{
                typeof(putaway_detail) };
        }
        public static Type[] GetFromPutawayTaskDetailTable()
        {
            return new Type[]{
                typeof(putaway_task_detail) };
        }
        /// <summary>
        /// For each order type, returns its own tables together with the tables it is joined to:
        /// header tables before detail tables, and the four sku tables near the end. For example,
        /// "OutboundDetail" yields the four shipping header tables, three detail tables and four
        /// sku tables.
        /// </summary>
        public static Type[] GetFromTableByOrderType(string ordertype)
        {
            switch (ordertype)
            {
                case "Inbound":
                    return new Type[] {   typeof(receipt),
                        typeof(receipt_arrival),
                        typeof(receipt_transport),
                        typeof(receipt_trade_partner),
                        typeof(receipt_udf) };
                // Five header, three detail and four sku types, twelve in all, in that order.
                case "InboundDetail":
                    return new Type[] {       
                        typeof(receipt),
                        typeof(receipt_arrival),
                        typeof(receipt_transport),
                        typeof(receipt_trade_partner),
                        typeof(receipt_udf),
                        typeof(receipt_detail),
                        typeof(receipt_detail_lot),
                        typeof(receipt_detail_udf),
                        typeof(sku),
                        typeof(sku_udf),
                        typeof(sku_alias),
                        typeof(sku_rule)
                        };
                case "ReceiveDetail":
                    return new Type[] {   typeof(receipt),
                        typeof(receipt_arrival),
                        typeof(receipt_transport),
                        typeof(receipt_trade_partner),
                        typeof(receipt_udf),
                        typeof(receipt_detail),
                        typeof(receipt_detail_lot),
                        typeof(receipt_detail_udf),
                        typeof(receipt_detail_history),
                        typeof(sku),
                        typeof(sku_udf),
                        typeof(sku_alias),
                        typeof(sku_rule)
                        };
                case "Outbound":
                    return new Type[]{
                        typeof(shipping_order),
                        typeof(shipping_trade_partner),
                        typeof(shipping_udf),
                        typeof(shipping_transport) };
                case "OutboundDetail":
                    return new Type[] {
                        typeof(shipping_order),
                        typeof(shipping_trade_partner),
                        typeof(shipping_udf),
                        typeof(shipping_transport),
                        typeof(shipping_order_detail),
                        typeof(shipping_detail_lot),
                        typeof(shipping_detail_udf),
                        typeof(sku),
                        typeof(sku_udf),
                        typeof(sku_alias),
                        typeof(sku_rule)
                        };
                case "InvOtransfer":
                    return new Type[]{
                        typeof(inv_otransfer)};
                case "InvOtransferDetail":
                    return new Type[]{
                        typeof(inv_otransfer),
                        typeof(inv_otransfer_detail),
                        typeof(sku),
                        typeof(sku_udf),
                        typeof(sku_alias),
                        typeof(sku_rule)};
                case "InventoryHistory":
                    return new Type[]{
                        typeof(inventory_history),typeof(sku),
                        typeof(sku_udf),
                        typeof(sku_alias),
                        typeof(sku_rule)};
                case "ShippingContainer":
                    return new Type[]{typeof(shipping_container)};
                case "AllocationDetail":
                    return new Type[] {
                        typeof(shipping_order),
                        typeof(shipping_trade_partner),
                        typeof(shipping_udf),
                        typeof(shipping_transport),
                        typeof(shipping_order_detail),
                        typeof(shipping_detail_lot),
                        typeof(shipping_detail_udf),
                        typeof(shipping_stockup_detail),
                        typeof(shipping_pick_detail),typeof(sku),
                        typeof(sku_udf),
                        typeof(sku_alias),
                        typeof(sku_rule)};
                case "StockupDetail":
                    return new Type[]{
                        typeof(shipping_order),
                        typeof(shipping_trade_partner),
                        typeof(shipping_udf),
                        typeof(shipping_transport),
                        typeof(shipping_order_detail),
                        typeof(shipping_detail_lot),
                        typeof(shipping_detail_udf),
                        typeof(shipping_stockup_detail),typeof(sku),
                        typeof(sku_udf),
                        typeof(sku_alias),
                        typeof(sku_rule)};
                case "Qc":
                    return new Type[]{
                        typeof(receipt), typeof(qc)};
                case "QcDetail":
                    return new Type[]{
                        typeof(receipt),
                        typeof(receipt_detail),
                        typeof(qc), typeof(qc_detail),
                        typeof(sku),typeof(sku_udf),
                        typeof(sku_alias),
                        typeof(sku_rule)};
                case "PutwawyTaskDetail":
                    // Built by concatenating the helper lists in order: five receipt header, three
                    // receipt detail, four sku, one receipt history, one putaway detail and one
                    // putaway task detail type, fifteen types in total.
                    return GetFromReceiptTable().Concat(
                            GetFromReceiptDetailTable()).Concat(
                            GetFromSkuTable()).Concat(
                            GetFromReceiptDetailHistoryTable()).Concat(
                            GetFromPutawayDetailTable()).Concat(
                            GetFromPutawayTaskDetailTable()).ToArray();
                case "Sku":
                    return GetFromSkuTable();
                // Only the sku table is returned here, while GetTableByOrderType returns
                // sku_related_vendor for the same key.
                case "SkuRelatedVendor":
                    return new Type[] {
                        typeof(sku) };
                case "ShippingDetailHistory":
                    return new Type[] {        
                        typeof(shipping_order),
                        typeof(shipping_trade_partner),
                        typeof(shipping_udf),
                        typeof(shipping_transport),
                        typeof(shipping_order_detail),
                        typeof(shipping_detail_lot),
                        typeof(shipping_detail_udf),
                        typeof(shipping_pick_detail),
                        typeof(shipping_detail_history),typeof(sku),
                        typeof(sku_udf),
                        typeof(sku_alias),
                        typeof(sku_rule)};
                // Unknown order types give null, matching GetTableByOrderType.
                default:
                    return null;
            }
        }

        /// <summary>
        /// 根据表名获得对应的对象并返回该对象的属性资源Key
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetTableColumnByEditDTO(string tableName, bool useUdfResource, params string[] excludeCoulums)
        {
            // Resolves the name through GetType, DTO first and model second, and always applies
            // keyword filtering; an unresolved name gives a null type and so an empty dictionary.
            return GetTableColumnByEditDTO(GetType(tableName), useUdfResource, true, excludeCoulums);
        }

        /// <summary>
        /// 根据DTO类型获得对应的对象并返回该对象的属性资源Key
        /// </summary>
        /// <param name="dtoType"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetTableColumnByEditDTO(Type dtoType, bool useUdfResource = false, bool isFilterKeywordFields = true, params string[] excludeCoulums)
        {
            // By default, properties of the two Utility types are removed along with the keyword
            // names.
            var keywordFieldType = new Type[] { Utility.DecimalType, Utility.NullableDecimalType };
            // Compared case-sensitively against the type's simple Name, so only a type named
            // exactly inv_lot_loc_lpn_case takes this branch.
            if (dtoType != null && dtoType.Name.Equals("inv_lot_loc_lpn_case"))//一物多码功能点查询库存的话，不需要查批次
            {
                keywordFieldType = null;
            }
            // A null excluded-type array makes FilterKeywords skip the type test entirely, so for
            // that one type its Utility-typed properties are kept.
            return GetTableColumnByEditDTO(dtoType, keywordFieldType, useUdfResource, isFilterKeywordFields, excludeCoulums);
        }
        /// <summary>
        /// 根据DTO类型获得对应的对象并返回该对象的属性资源Key
        /// </summary>
        /// <param name="dtoType"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetTableColumnByEditDTO(Type dtoType,Type[] excludeType,bool useUdfResource,bool isFilterKeywordFields = true, params string[] excludeCoulums)
        {
            // A null dtoType gives an empty dictionary, never null.
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            if (dtoType != null)
            {
                // Nested DTO, model and List-typed properties are removed first, then keyword and
                // column filters are applied.
                List<PropertyInfo> props = GetValidFields(dtoType, excludeType, isFilterKeywordFields, excludeCoulums);

                //如果使用自定义属性名
                Dictionary<string, string> udfDic = null;
                // The lookup is sent only when labels from the udf resource are wanted; otherwise
                // each label comes from R() alone.
                if (useUdfResource)
                {
                    udfDic = GetUdfResource(props.Select(n => n.Name).ToList());
                }
                string v = null;
                foreach (var item in props)
                {
                    //查看是否包含自定义的属性
                    if (udfDic != null && udfDic.ContainsKey(item.Name))
                    {
                        // A udf label is used as it is, even when it equals the property name,
                        // because the R() check below is skipped on this branch.
                        v = udfDic[item.Name].ToString();
                    }
                    else
                    {
                        // With no udf entry, the label comes from R() on the property name.
                        v = item.Name.R();
                        // Skip when R() gives nothing or just echoes the name, so unlabelled
                        // properties never appear.
                        if (string.IsNullOrEmpty(v) || v == item.Name)
                            continue;
                    }
                    // Property names are unique within the filtered list, so Add does not meet a
                    // duplicate key here.
                    dictionary.Add(item.Name, v);
                }
            }
            return dictionary;
        }


        /// <summary>
        /// 获取自定义资源
        /// </summary>
        /// <param name="fieldList"></param>
        /// <returns></returns>
        private static Dictionary<string, string> GetUdfResource(List<string> fieldList)
        {
            #region 查询
            // A single page of up to 9999 rows; any matches beyond that are not read.
            var p = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters()
            {
                PageInfo = new Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo { CurrentPage = 1, IsPaging = true, PageSize = 9999, SortDirection = "", SortField = "", TotalCount = 0 }

            };
            // One IN condition on ColumnName holding every requested property name, so all labels
            // come back in one query.
            p.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "ColumnName",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,

                Value = fieldList.ToArray()

            });

            //查询自定义属性表
            var v = SCMConfigrationClinet.GetInstance().SearchUdfResourceForQuery(ref p);
            // No rows gives null rather than an empty dictionary; both callers test for null
            // before reading it.
            if(v.Count>0)
            {
               // A non-empty UdfValue is preferred over ResourceValue. Two rows with the same
               // ColumnName make ToDictionary throw.
               return v.ToDictionary(k => k.ColumnName, v => string.IsNullOrEmpty(v.UdfValue)?v.ResourceValue: v.UdfValue);
            }

            #endregion

            // Null here is the same as "no udf labels", and callers fall back to R().
            return null;
        }

        /// <summary>
        /// Fills in the two Utility types as the excluded types and forwards to the full overload.
        /// </summary>
        private static List<PropertyInfo> GetValidFields(Type t, bool isFilterKeywordsFields, params string[] excludeCoulums)
        {
            return GetValidFields(t, new Type[] { Utility.DecimalType, Utility.NullableDecimalType }, isFilterKeywordsFields, excludeCoulums);
        }

        private static List<PropertyInfo> GetValidFields(Type t, Type[] excludeType, bool isFilterKeywordsFields, params string[] excludeCoulums)
        {
            // Property type full names are tested by substring, so a List<T> property, or a
            // property whose type lives in a WMS7.DTO or WMS7.Model.Models namespace, is dropped.
            // Unlike the table helpers, virtual properties are not removed.
            IEnumerable<PropertyInfo> props = t.GetProperties().Where(n => !n.PropertyType.FullName.Contains(@"WMS7.DTO")
                           && !n.PropertyType.FullName.Contains(@"System.Collections.Generic.List")
                           && !n.PropertyType.FullName.Contains(@"WMS7.Model.Models"));
            // With keyword filtering off, audit and id-style names are kept and excludeType is
            // ignored.
            if (isFilterKeywordsFields)
            {
                props = FilterKeywords(props, excludeType);
            }
            // Always exclude mode: a null or empty list leaves every property in place.
            props = FilterColumns(props, true, excludeCoulums);
            return props.ToList();
        }

        /// <summary>
        /// 根据类型获取表格字段
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="t"></param>
        /// <param name="excludeCoulums"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetTableColumnDicByType(string tableName, Type[] t,bool includeEmpty, params string[] excludeCoulums)
        {
            // Works on model table columns only, never on DTOs.
            var cols = GetTableColumns(tableName);
            // Keeps properties whose type is exactly one of t, so Nullable<int> does not match
            // int. A null t throws inside Contains.
            IEnumerable<PropertyInfo> props = cols.Where(n => t.Contains(n.PropertyType));
            props = FilterColumns(props, true, excludeCoulums);

            // No keyword filter is applied; only the caller's exclusions and the R() label rule
            // reduce the list.
            return ColumnsToDic(props.ToList(), includeEmpty);
        }


        /// <summary>
        /// 过滤公共自动生成的字段
        /// </summary>
        /// <param name="props"></param>
        /// <returns></returns>
        private static IEnumerable<PropertyInfo> FilterKeywords(IEnumerable<PropertyInfo> props, params Type[] excludeTypes)
        {
            // Exact names removed whatever their type; the substring rules below remove id-style
            // names as well.
            var cols = new List<string>()
                {
                    @"GUID",
                    @"CREATED_BY",
                    @"CREATED_DATE",
                    @"UPDATED_BY",
                    @"UPDATED_DATE",
                    @"VAS_BILLING_DATE"
                };
            // A null or empty excludeTypes switches to the name-only filter in the else branch.
            if (excludeTypes != null && excludeTypes.Length > 0)
            {
                // Besides the exact names, any name containing RULE_ID, _GID or GUID is dropped.
                // For example, SKU_RULE_ID and OWNER_GID are removed, while QTY stays unless its
                // type is listed.
                return props.Where(n => !cols.Contains(n.Name)
                                        && !excludeTypes.Contains(n.PropertyType)
                                        && !n.Name.Contains(@"RULE_ID")
                                       && !n.Name.Contains(@"_GID")
                                       && !n.Name.Contains(@"GUID"));
            }
            else
            {
                // The same name rules without the type test, so properties of every type survive
                // this branch.
                return props.Where(n => !cols.Contains(n.Name) && !n.Name.Contains(@"RULE_ID")
                                       && !n.Name.Contains(@"_GID")
                                       && !n.Name.Contains(@"GUID"));
            }
        }

        /// <summary>
        /// 过滤公共自动生成的字段,包括decimal
        /// </summary>
        /// <param name="props"></param>
        /// <returns></returns>
        private static IEnumerable<PropertyInfo> FilterKeywordsWithDecimal(IEnumerable<PropertyInfo> props)
        {
            // Unlike FilterKeywords, VAS_BILLING_DATE is not in this list and no type exclusion is
            // applied, so decimal-typed properties pass through.
            var cols = new List<string>()
                {
                    @"GUID",
                    @"CREATED_BY",
                    @"CREATED_DATE",
                    @"UPDATED_BY",
                    @"UPDATED_DATE"
                };
            // The same substring rules as FilterKeywords, so RULE_ID, _GID and GUID names are
            // still removed.
            return props.Where(n => !cols.Contains(n.Name) && !n.Name.Contains(@"RULE_ID")
                                        && !n.Name.Contains(@"_GID")
                                       && !n.Name.Contains(@"GUID"));
        }

        /// <summary>
        /// 过滤列
        /// </summary>
        /// <param name="props"></param>
        /// <param name="exColumns"></param>
        /// <returns></returns>
        private static IEnumerable<PropertyInfo> FilterColumns(IEnumerable<PropertyInfo> props, bool isExclude, string[] coulums)
        {
            // An empty list means "drop nothing" in exclude mode and "keep nothing" in include
            // mode.
            if (coulums == null || coulums.Length == 0)
            {
                // Exclude mode with nothing to exclude returns the input sequence itself, still
                // lazy.
                if (isExclude)
                {
                    return props;
                }
                else
                {
                    return new List<PropertyInfo>();
                }

            }

            // Name matching is exact and case-sensitive, because array Contains uses default
            // string equality.
            if (isExclude)
            {
                // The result stays a lazy query; it is evaluated when the caller enumerates or
                // calls ToList.
                return props.Where(n => !coulums.Contains(n.Name));
            }
            else
            {
                return props.Where(n => coulums.Contains(n.Name));
            }
        }

        /// <summary>
        /// 根据表名，返回对应的常规类型
        /// </summary>
        /// <param name="tableid"></param>
        /// <returns></returns>
        public static Type GetDtoTypeByTable(string tableid)
        {
            // Exact upper-case table ids map to fixed DTO types; unlike GetDtoType, no reflection
            // lookup is done.
            switch (tableid)
            {
                case "SKU":
                    return typeof(SCM.WMS7.DTO.Edit.SkuEditDTO);
                case "SEAL":
                    return typeof(SCM.WMS7.DTO.Edit.SealEditDTO);
                case "LOCATION":
                    return typeof(SCM.WMS7.DTO.Edit.LocationEditDTO);
                case "RECEIPT":
                    return typeof(SCM.WMS7.DTO.Edit.ReceiptEditDTO);
                case "RECEIPT_DETAIL":
                    return typeof(SCM.WMS7.DTO.Edit.ReceiptDetailEditDTO);
                case "SHIPPING_ORDER":
                    return typeof(SCM.WMS7.DTO.Edit.ShippingOrderEditDTO);
                case "SHIPPING_ORDER_DETAIL":
                    return typeof(SCM.WMS7.DTO.Edit.ShippingOrderDetailEditDTO);
                case "INV_TRANSFER":
                    return typeof(SCM.WMS7.DTO.Edit.InvTransferEditDTO);
                case "INV_OTRANSFER":
                    return typeof(SCM.WMS7.DTO.Edit.InvOtransferEditDTO);
                case "LPN":
                    return typeof(SCM.WMS7.DTO.Edit.LpnEditDTO);
                case "LOT_ATTRIBUTE":
                    return typeof(SCM.WMS7.DTO.Query.LotAttributeQueryDTO);
                case "RECEIPT_DETAIL_HISTORY":
                    return typeof(SCM.WMS7.DTO.Query.ReceiptDetailHistoryQueryDTO);
                case "CUSTOMER":
                    return typeof(SCM.WMS7.DTO.Edit.CustomerEditDTO);
                case "ELECTRONIC_BOOK":
                    return typeof(SCM.WMS7.DTO.Edit.ElectronicBookEditDTO);
                // The id here is "LOAD", not LOAD_ORDER, so callers must pass that exact key.
                case "LOAD":
                    return typeof(SCM.WMS7.DTO.Edit.LoadOrderEditDTO);
                case "INV_MOVE":
                    return typeof(SCM.WMS7.DTO.Edit.InvMoveEditDTO);
                case "GRID_PORT":
                    return typeof(SCM.WMS7.DTO.Edit.GridPortEditDTO);
                // This entry returns a type from the model namespace rather than an Edit DTO.
                case "INV_LOT_LOC_LPN_CASE"://一物多码
                    return typeof(SCM.WMS7.Model.Models.InvLotLocLpnCaseQueryDTO);
                // Unknown ids give null.
                default:
                    return null;
            }
        }

        /// <summary>
        /// 根据模型类型获取表格字段
        /// </summary>
        /// <returns></returns>
        public static List<TableField> GetTableFieldByEditDTO(Type dtoType, Type[] excludeType, bool useUdfResource, bool isFilterKeywordFields = true, params string[] excludeCoulums)
        {
            // A null dtoType gives an empty list, never null.
            List<TableField> ls = new List<TableField>();

            if (dtoType != null)
            {

                // The same filtering chain as GetTableColumnByEditDTO, so both methods see the
                // same property set for the same arguments.
                List<PropertyInfo> props = GetValidFields(dtoType, excludeType, isFilterKeywordFields, excludeCoulums);

                //如果使用自定义属性名
                Dictionary<string, string> udfDic = null;
                // One udf query for all remaining names, made only when useUdfResource is set.
                if (useUdfResource)
                {
                    udfDic = GetUdfResource(props.Select(n => n.Name).ToList());
                }
                string v = null;
                //获取所有特殊字段
                var specialFields = GetSpecialField();
                // specialFields holds the twenty names UDF1 to UDF20 and is built once before the
                // loop.
                foreach (var item in props)
                {
                    //查看是否包含自定义的属性
                    if (udfDic != null && udfDic.ContainsKey(item.Name))
                    {
                        // A udf label is taken as is, without the R() echo check.
                        v = udfDic[item.Name].ToString();
                    }
                    else
                    {
                        // && binds tighter than ||, so a property is skipped when R() gives an
                        // empty value, or when it gives the name back and the name is not one of
                        // UDF1 to UDF20. For example, UDF3 echoed as "UDF3" is kept with that as
                        // its description, while an echoed QTY is skipped.
                        v = item.Name.R();
                        //下面这句意思可以理解为：非特殊字段需要做国际化否则为空则跳过，而特殊字段则不管
                        if (string.IsNullOrEmpty(v) || v == item.Name && !IsSpecialField(specialFields, item.Name))
                            continue;
                    }
                    // For a generic type such as Nullable<decimal>, the underlying type is used,
                    // so FIELD_TYPE reads "Decimal" rather than "Nullable`1"; non-generic types
                    // keep their own name.
                    var type = item.PropertyType.IsGenericType ?
                        Nullable.GetUnderlyingType(item.PropertyType) : item.PropertyType;

                    // Entries follow the property order of the filtered list.
                    ls.Add(new SCM.WMS7.DTO.Other.TableField
                    {
                        FIELD = item.Name,
                        FIELD_DESC = v,
                        FIELD_TYPE = type.Name
                        
                    });
                }
            }
            
            // Empty when dtoType is null or when every property was filtered out or skipped.
            return ls;
        }

        /// <summary>
        /// 是否是特殊字段
        /// </summary>
        /// <param name="specialFields"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        private static bool IsSpecialField(List<string> specialFields, string field)
        {
            // Exact, case-sensitive list lookup, so "udf1" is not treated as special.
            return specialFields.Contains(field);
        }

        /// <summary>
        /// 特殊字段列表
        /// </summary>
        /// <returns></returns>
        private static List<string> GetSpecialField()
        {
            // Holds exactly twenty names, UDF1 to UDF20, with no zero padding.
            var v = new List<string>(20);
            // i runs from 1 to 20 inclusive, so UDF0 and UDF21 are not included.
            for(int i=1;i<21;i++)
            {
                v.Add(string.Format("UDF{0}",i));
            }
            return v;
        }

        /// <summary>
        /// 获取DTO类型参震的表
        /// </summary>
        /// <param name="classType"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        public static Type[] GetTableByDtoTableName(string tableName)
        {
            // Maps upper-case DTO table names to the tables they draw on, header before detail and
            // sku last where present.
            switch (tableName)
            {
                case "RECEIPT":
                    return new Type[]{
                        typeof(receipt),
                        typeof(receipt_arrival),
                        typeof(receipt_transport),
                        typeof(receipt_trade_partner),
                        typeof(receipt_udf)
                        };
                case "RECEIPT_DETAIL":
                    return new Type[] {
                        typeof(receipt),
                        typeof(receipt_arrival),
                        typeof(receipt_transport),
                        typeof(receipt_trade_partner),
                        typeof(receipt_udf),
                        typeof(receipt_detail),
                        typeof(receipt_detail_lot),
                        typeof(receipt_detail_udf),
                        typeof(sku),
                        typeof(sku_udf),
                        typeof(sku_alias),
                        typeof(sku_rule)
                        };
                case "SHIPPING_ORDER":
                    return new Type[]{
                        typeof(shipping_order),
                        typeof(shipping_trade_partner),
                        typeof(shipping_udf),
                        typeof(shipping_transport) };
                case "SHIPPING_ORDER_DETAIL":
                    return new Type[] {
                        typeof(shipping_order),
                        typeof(shipping_trade_partner),
                        typeof(shipping_udf),
                        typeof(shipping_transport),
                        typeof(shipping_order_detail),
                        typeof(shipping_detail_lot),
                        typeof(shipping_detail_udf),
                        typeof(sku),
                        typeof(sku_udf),
                        typeof(sku_alias),
                        typeof(sku_rule)
                        };
                case "PUTAWAY_TASK_DETAIL"://上架任务明细
                    return new Type[]{
                    typeof(putaway_task_detail) };
                case "ZONE"://库区
                    return new Type[]{
                    typeof(zone) };
                case "AREA":
                    return new Type[]{
                    typeof(area) };
                case "PASSAGE":
                    return new Type[]{
                    typeof(passage) };
                case "WAVE"://波次
                    return new Type[]{
                    typeof(wave) };
                // wave_pick_task is listed before wave, so a first-match search over this array
                // finds a property on the task before one on the wave.
                case "WAVE_PICK_TASK": //依附于波次
                    return new Type[]{
                    typeof(wave_pick_task),
                    typeof(wave)};
                case "INV_MOVE"://移位单
                    return new Type[]{
                        typeof(inv_move)};
                case "SHIPPING_CONTAINER":
                    return new Type[]{
                        typeof(shipping_container)};
                case "SHIPPING_PICK_DETAIL":
                    return new Type[] {
                        typeof(shipping_order),
                        typeof(shipping_trade_partner),
                        typeof(shipping_udf),
                        typeof(shipping_transport),
                        typeof(shipping_order_detail),
                        typeof(shipping_detail_lot),
                        typeof(shipping_detail_udf),
                        typeof(shipping_stockup_detail),
                        typeof(shipping_pick_detail),
                        typeof(sku),
                        typeof(sku_udf),
                        typeof(sku_alias),
                        typeof(sku_rule)
                        };
                case "SHIPPING_STOCKUP_DETAIL":
                    return new Type[]{
                        typeof(shipping_order),
                        typeof(shipping_trade_partner),
                        typeof(shipping_udf),
                        typeof(shipping_transport),
                        typeof(shipping_order_detail),
                        typeof(shipping_detail_lot),
                        typeof(shipping_detail_udf),
                        typeof(shipping_stockup_detail),
                        typeof(sku),
                        typeof(sku_udf),
                        typeof(sku_alias),
                        typeof(sku_rule)
                        };
                case "INV_MOVE_PICK_DETAIL":
                    return new Type[]{
                        typeof(inv_move_pick_detail)};
                case "REPLENISHMENT":
                    return new Type[]{
                        typeof(replenishment)};
                case "INV_COUNT":
                    return new Type[] { typeof(inv_count) };
                case "INV_COUNT_DETAIL":
                    return new Type[] { typeof(inv_count_detail) };
                case "DEVICE_INTERACTIVE_TASK":
                    return new Type[] { typeof(device_interactive_task) };
                case "DEVICE_INTERACTIVE_TASK_DETAIL":
                    return new Type[] { typeof(device_interactive_task_detail) };
                case "LOCATION":
                    return new Type[]{
                    typeof(location) };
                case "GRID_PORT":
                    return new Type[]{
                    typeof(grid_port) };
                default:
                    // Unknown names give an empty array rather than null, unlike the order-type
                    // switches, so callers can enumerate the result directly.
                    return new Type[] { };
            }
        }
    }
}
