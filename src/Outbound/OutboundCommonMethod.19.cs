/*
 * Provides outbound helpers that build SQL filter fragments from lot-attribute values, create
 * customized allocation handlers by reflection, find an auto-executed check function for a
 * neighbouring process step, and auto-pack picked lines into whole cartons. GetLotAttrSql reads a
 * model's lot-attribute properties by reflection and emits one AND clause per filled value: date
 * bounds through ProcessDatetimeTypeLotAttribute, IN lists or equality for the rest. It then
 * appends the constraint SQL from BuildLotAttrConstraintSql. Both of these read lot-attribute
 * types from GetLotAttrTypes, which keys on the class's lotTemplateId.
 * BuildForcedMatchingLotAttribute works the other way round and requires blank columns for listed
 * attributes that have no value. AutoPackingOfWholePackage builds packing rows in memory, updates
 * order and process statuses, and saves everything with one unit-of-work commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using System.Reflection;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.UserSession;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库公共方法
    /// </summary>
    public partial class OutboundCommonMethod : Quantum.FrameWorkCore.BaseClass.Service.BaseService
    {
        /// <summary>
        /// 构建定制化执行处理类
        /// </summary>
        internal Dictionary<String, IAllocateCustomizedProcess> BuildCustomizedProcess(IWmsWorkContext workContext, List<allocate_rule_detail> ruleDetailList)
        {
            // 获取规则明细中 使用定制化类型的列表 取CALL_NAME
            // 没有就返回
            var ruleCallNames = ruleDetailList.Where(w => !string.IsNullOrEmpty(w.PROCESS_LOGIC_SC) && w.PROCESS_LOGIC_SC == "CustomizedDll"
                && !string.IsNullOrEmpty(w.RULE_CALL_NAME)).Select(s => s.RULE_CALL_NAME).ToList();

            // 查询被引用的函数实现
            var customizedList = workContext.Resolve<CrudRepositoryBase>().GetQueryableByQuery<customized_function>(p => ruleCallNames.Contains(p.FUNCTION_CODE)
            && p.IS_ACTIVE == "Y" && p.FUNCTION_TYPE == "CustomizedDll").
            Select(s => new { CALL_NAME = s.CALL_NAME, FUNCTION_CODE = s.FUNCTION_CODE }).ToList();

            // Rule details marked CustomizedDll supply RULE_CALL_NAME values, which are matched
            // against the FUNCTION_CODE of active customized_function rows. CALL_NAME holds the
            // type name to instantiate. When nothing matches, an empty dictionary is returned
            // rather than null.
            if (StringHelper.IsEmpty(customizedList))
            {
                return new Dictionary<string, IAllocateCustomizedProcess>();
            }

            // 执行反射创建对象
            var funcInstanceList = customizedList.Select(s =>
            {
                try
                {

                    // Type.GetType returns null when the name cannot be resolved. Such an entry is
                    // dropped by the Where filter below, so one bad CALL_NAME does not stop the
                    // others.
                    var type = Type.GetType(s.CALL_NAME);
                    if (type == null)
                    {
                        return null;
                    }
                    // Activator.CreateInstance passes the work context as the only constructor
                    // argument. A type that has no constructor accepting it throws, and the catch
                    // below handles that.
                    return new
                    {
                        Instance = Activator.CreateInstance(type, workContext) as IAllocateCustomizedProcess,
                        FUNCTION_CODE = s.FUNCTION_CODE
                    };
                }
                catch (Exception e)
                {
                    // The anonymous object's ToString lists both CALL_NAME and FUNCTION_CODE, so
                    // the log names the failing row. Returning null drops only this entry.
                    LogEx.LogError(string.Format("构建定制化处理类构造异常:[{0}]", s), e);
                    return null;
                }

            }).Where(w => w != null);
            // The Select is lazy, so the reflection and logging above actually run here. Keys are
            // FUNCTION_CODE, and two active rows sharing one code would make ToDictionary throw an
            // ArgumentException.
            return funcInstanceList.ToDictionary(t => t.FUNCTION_CODE, v => v.Instance);
        }

        /// <summary>
        /// 判断是否是已分配
        /// </summary>
        private bool OrderAllocated(Object allocateData)
        {
            // Returns true for shipping_order_detail or v_shipping_detail_list, or for a type
            // deriving directly from either. Only one BaseType level is checked, so a deeper
            // subclass returns false. A null argument throws.
            var dataType = allocateData.GetType();
            return dataType.BaseType == typeof(shipping_order_detail) || dataType == typeof(shipping_order_detail)
                || dataType.BaseType == typeof(v_shipping_detail_list) || dataType == typeof(v_shipping_detail_list);
        }

        /// <summary>
        /// Builds one date comparison clause with the given operator against alias.field. The
        /// result is empty when the filter value is not a usable date.
        /// </summary>
        private string ProcessDatetimeTypeLotAttribute(string fieldName, string filterValue, string alphaprefix, string dbType, string op)
        {
            string strDateTimeCond = string.Empty;
            DateTime convertstart;
            // A failed TryParse leaves convertstart at DateTime.MinValue, so unparsable text and
            // the minimum date itself both yield an empty string.
            DateTime.TryParse(filterValue, out convertstart);
            if (convertstart != DateTime.MinValue)
            {
                // The value is rewritten in one fixed format so that the Oracle to_date mask and
                // the plain string literal used for other databases both receive the same text.
                string filterstart = convertstart.ToString("yyyy/MM/dd HH:mm:ss");
                if (dbType.Equals(ResolveName.ExecuteSql_Oracle))
                {
                    strDateTimeCond = " AND {0}.{1} {2} to_date('{3}','yyyy/MM/dd HH24:mi:ss') ";
                }
                else
                {
                    strDateTimeCond = " AND {0}.{1} {2} '{3}' ";
                }
                // Placeholders are alias, field, operator and value. For example, alias L, field
                // PRODUCE_DATE and operator ">=" give " AND L.PRODUCE_DATE >= '<formatted value>'
                // ".
                strDateTimeCond = string.Format(strDateTimeCond, alphaprefix, fieldName, op, filterstart);
            }
            return strDateTimeCond;
        }

        /// <summary>
        /// Builds a clause that accepts rows whose date column is null or equals DateTime.MinValue
        /// rendered in the same format used for filter values.
        /// </summary>
        private string ProcessDatetimeTypeForcedMatchingLotAttribute(string fieldName, string alphaprefix, string dbType)
        {
            string strDateTimeCond = string.Empty;

            if (dbType.Equals(ResolveName.ExecuteSql_Oracle))
            {
                strDateTimeCond = "  AND ({0} = to_date('{1}','yyyy/MM/dd HH24:mi:ss') OR {0} IS NULL) ";
            }
            else
            {
                strDateTimeCond = " AND ({0} = '{1}' OR {0} IS NULL) ";
            }
            // The qualified column is passed once as {0} and appears twice in the clause, once in
            // the equality and once in the IS NULL test.
            strDateTimeCond = string.Format(strDateTimeCond, alphaprefix + "." + fieldName, DateTime.MinValue.ToString("yyyy/MM/dd HH:mm:ss"));
            return strDateTimeCond;
        }

        /// <summary>
        /// forcedMatching is a comma-separated list of property names on lotModel. Every listed
        /// attribute that has no value adds a clause requiring the LOT_ATTRIBUTE column to be
        /// blank, so stock carrying a value there is excluded. Clauses always use the LOT_ATTRIBUTE
        /// alias.
        /// </summary>
        private StringBuilder BuildForcedMatchingLotAttribute(object lotModel, string alphaprefix, IWmsWorkContext unity, string forcedMatching,
            StringBuilder strCondition = null)
        {
            var strBuilder = new StringBuilder();

            // A null model or an empty list returns an empty builder, not null, so callers can
            // append the result directly.
            if (lotModel == null || String.IsNullOrEmpty(forcedMatching))
            {
                return strBuilder;
            }
            string dbType = CommonMethod.GetDatabaseType(unity);

            //所有的批属性字段
            var allLotAttributes = lotModel.GetType().GetProperties();

            //强制匹配的批属性
            var conditions = forcedMatching.Split(',').ToList();

            // Names are compared exactly after Split, with no trimming. A list such as "A, B"
            // therefore looks for " B", and names with no matching property are skipped without
            // notice.
            var forcedMatchingProperties = allLotAttributes.Where(n => conditions.Contains(n.Name));
            foreach (var itemCondition in conditions)
            {
                var itemProperty = forcedMatchingProperties.FirstOrDefault(f => f.Name == itemCondition);
                if (itemProperty != null)
                {
                    // Attributes that do have a value add nothing here. For example, with "A,B"
                    // where A is filled and B is null, only B's blank-or-null clause is produced.
                    var lotAttributeValue = itemProperty.GetValue(lotModel, null);

                    //未输入或者数字类型值为0
                    if (lotAttributeValue == null ||
                        ((itemProperty.PropertyType == typeof(decimal) ||
                        itemProperty.PropertyType == typeof(decimal?) ||
                        itemProperty.PropertyType == typeof(int) ||
                        itemProperty.PropertyType == typeof(int?)) && (!decimal.TryParse(lotAttributeValue.ToString(), out var numericValue) || numericValue == 0)))
                    {
                        // Only a DateTime? property can reach this branch when null. A
                        // non-nullable DateTime is never null and is never numeric, so it never
                        // qualifies.
                        if (itemProperty.PropertyType == typeof(DateTime) ||
                            itemProperty.PropertyType == typeof(DateTime?))
                        {
                            strBuilder.Append(ProcessDatetimeTypeForcedMatchingLotAttribute(itemCondition, "LOT_ATTRIBUTE", dbType));
                        }
                        else
                        {
                            strBuilder.Append(" AND (LOT_ATTRIBUTE." + itemCondition + " = '' OR LOT_ATTRIBUTE." + itemCondition + " IS NULL)");
                        }

                        //记录强制匹配条件
                        strCondition?.Append("LOT_ATTRIBUTE." + itemCondition + " is null");
                    }


                }
            }

            return strBuilder;
        }


        /// <summary>
        /// 转换批属性条件语句
        /// </summary>
        /// <param name="alphaprefix">表别名</param>
        public string GetLotAttrSql(object objmodel, string alphaprefix, IWmsWorkContext unity, StringBuilder strCondition = null, List<string> stockupTrackFields = null)
        {
            // A null model returns an empty string, and in that case the lot-attribute constraint
            // SQL is skipped as well.
            if (objmodel == null)
            {
                return string.Empty;
            }
            var strBuilder = new StringBuilder();

            //批属性类型，用于 IN
            var lotAttrTypes = GetLotAttrTypes();

            //取LotAttrDTO中的属性，避免循环其他属性
            var lotAttributeProperies = typeof(LotAttributeDTO).GetProperties().Select(n => n.Name).ToList();

            //只取出捕获字段的批属性名称
            if (stockupTrackFields != null && stockupTrackFields.Any())
            {
                // A null or empty stockupTrackFields leaves the full LotAttributeDTO property list
                // in place. Otherwise only the tracked names are kept.
                lotAttributeProperies = lotAttributeProperies.Where(w => stockupTrackFields.Contains(w)).ToList();
            }

            // Properties are matched to LotAttributeDTO by name only, so objmodel can be any
            // entity or view that shares those property names.
            var lotAttributes = objmodel.GetType().GetProperties().Where(n => lotAttributeProperies.Contains(n.Name)).ToList();
            // The type is upper-cased here before ProcessDatetimeTypeLotAttribute compares it with
            // ResolveName.ExecuteSql_Oracle.
            string dbType = unity.Resolve<WHConfigQueryDTO>().WH_DATABASE_TYPE.ToUpper();
            foreach (var item in lotAttributes)
            {
                var itemObjValue = item.GetValue(objmodel, null);

                if (itemObjValue == null)
                {
                    continue;
                }

                string itemVal = itemObjValue.ToString();
                // Empty strings and numeric zero are both treated as not entered. For example, a
                // decimal 0.00 parses to 0 and adds no clause, so a filter equal to zero cannot be
                // expressed.
                if (string.IsNullOrEmpty(itemVal) || (
                    (item.PropertyType == typeof(decimal) || item.PropertyType == typeof(decimal?) ||
                     item.PropertyType == typeof(int) || item.PropertyType == typeof(int?)) && (!decimal.TryParse(itemVal, out var numericValue) || numericValue == 0)))
                {
                    continue;
                }

                // PRODUCE_DATE becomes a lower bound and EXPIRE_DATE an upper bound, not an exact
                // match. An unparsable date adds neither a clause nor a strCondition entry.
                if (item.Name == "PRODUCE_DATE")
                {
                    var strDateTimeCond = ProcessDatetimeTypeLotAttribute(item.Name, itemVal, alphaprefix, dbType, ">=");
                    if (!string.IsNullOrEmpty(strDateTimeCond))
                    {
                        strBuilder.Append(strDateTimeCond);
                        // Entries are appended with no separator, so two attributes give text of
                        // the form "A:1B:2".
                        strCondition?.AppendFormat("{0}:{1}", item.Name, itemVal);
                    }
                }
                else if (item.Name == "EXPIRE_DATE")
                {
                    var strDateTimeCond = ProcessDatetimeTypeLotAttribute(item.Name, itemVal, alphaprefix, dbType, "<=");
                    if (!string.IsNullOrEmpty(strDateTimeCond))
                    {
                        strBuilder.Append(strDateTimeCond);
                        strCondition?.AppendFormat("{0}:{1}", item.Name, itemVal);
                    }
                }
                else
                {
                    // For template type "50", quotes are doubled first and commas are then turned
                    // into quote-comma-quote, so "X,Y" becomes IN ('X','Y'). ContainsKey keeps
                    // this from failing when no template is loaded.
                    if (lotAttrTypes.ContainsKey(item.Name) && lotAttrTypes[item.Name] == "50")
                    {
                        strBuilder.Append(string.Format(" AND {0}.{1} IN ('{2}')", alphaprefix, item.Name, itemVal.Replace("'", "''").Replace(",", "','")));
                    }
                    else
                    {
                        // Every other attribute is an exact match against a quoted literal of the
                        // value's ToString text, with single quotes doubled.
                        strBuilder.Append(string.Format(" AND {0}.{1} = '{2}'", alphaprefix, item.Name, itemVal.Replace("'", "''")));
                    }
                    strCondition?.AppendFormat("{0}:{1}", item.Name, itemVal);
                }
            }
            // The constraint SQL always goes last and may be an empty string.
            return strBuilder.Append(BuildLotAttrConstraintSql(objmodel, lotAttrTypes)).ToString();
        }

        /// <summary>
        /// 获取批属性类型
        /// </summary>
        private Dictionary<string, string> GetLotAttrTypes()
        {
            // With no lotTemplateId, an empty map is returned, so IN handling and numeric CAST are
            // both skipped. Two template rows with the same LOT_ATTR_FIELD would make ToDictionary
            // throw.
            if (!string.IsNullOrEmpty(lotTemplateId))
            {
                return _unity.Resolve<CrudRepositoryBase>()
                    .GetQueryableByQuery<lot_template_detail>(x => x.LOT_TEMPLATE_ID == lotTemplateId)
                    .Select(x => new
                    {
                        LOT_ATTR_FIELD = x.LOT_ATTR_FIELD,
                        LOT_ATTR_TYPE = x.LOT_ATTR_TYPE
                    }).ToDictionary(x => x.LOT_ATTR_FIELD, x => x.LOT_ATTR_TYPE);
            }

            return new Dictionary<string, string>();
        }

        /// <summary>
        /// 批属性约束条件
        /// </summary>
        private string BuildLotAttrConstraintSql(object model, Dictionary<string, string> lotAttrTypes)
        {
            var db = _unity.Resolve<CrudRepositoryBase>();
            //获取批属性约束id
            var constraintId = string.Empty;

            // A constraint id is found only for v_shipping_detail_list, which carries it directly,
            // or for shipping_detail_lot, which reaches it through its order line. Any other model
            // type gets no constraint SQL.
            if (model is v_shipping_detail_list)//释放策略用到的视图
            {
                constraintId = (model as v_shipping_detail_list).LOTATTR_CONSTRAINT_ID;
            }
            else if (model is shipping_detail_lot)
            {
                var shippingDetailLot = model as shipping_detail_lot;
                // The order line is looked up by its composite key of order id and line id. If no
                // line is found, the id stays null and an empty string is returned.
                var shippingDetail = db.GetByID<shipping_order_detail>(shippingDetailLot.SHIPPING_ORDER_ID, shippingDetailLot.LINE_ID);
                constraintId = shippingDetail?.LOTATTR_CONSTRAINT_ID;
            }

            if (!string.IsNullOrEmpty(constraintId))
            {
                var constrainList = db.GetByQuery<constraints_detail>(x => x.CONSTRAINT_ID == constraintId);
                if (constrainList.Any())
                {
                    // The constraint rows are converted into a search query, and the framework's
                    // search parameters render it as WHERE-clause text.
                    var sqlWhere = new SearchParameters
                    {
                        QueryModel = constrainList.ToRuleSetValue(true).SelectMany(n => n.AdjustSpecailOp()).ToSearchQuery()
                    }.GetSqlWhere();
                    foreach (var item in constrainList)
                    {
                        //批属性约束转换后的SQL需要将批属性类型是数字类型的字段进行转换 
                        if (lotAttrTypes.ContainsKey(item.TABLE_FIELD) && lotAttrTypes[item.TABLE_FIELD] == "20")
                        {
                            var fieldName = item.TABLE_NAME_SC + "." + item.TABLE_FIELD;
                            // Wrapping the column in a DECIMAL cast makes comparisons numeric.
                            // Compared as text, '9' sorts after '10'; as decimals, 9 is less than
                            // 10.
                            sqlWhere = sqlWhere.Replace(fieldName, "CAST(" + fieldName + "  AS DECIMAL)");
                        }
                    }

                    // The AND prefix lets the caller append this text straight after the
                    // lot-attribute clauses.
                    return $" AND {sqlWhere}";
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// 获取自动执行的步骤
        /// </summary>
        public string IsUdfAutoNextProcess(IWmsWorkContext unity, string shippingOrderId, shipping_process shippingProcess, List<shipping_process_list>
            shippingProcessList, shipping_process_list processModel, Boolean IsForward = false)
        {
            // Finds the step ten sequence numbers after the current one, or before it when
            // IsForward is true. For example, SEQ_NO 20 looks for 30, or for 10. It returns the
            // CALL_NAME of that step's configured check function only when the step is set to
            // auto-execute, and an empty string otherwise.
            var udfRepo = unity.Resolve<CrudRepository<owner_op_setting_udf>>();
            var udfFunRepo = unity.Resolve<CrudRepository<customized_function>>();

            shipping_process_list stepModel = null;
            if (!IsForward)//当前序号+10
            {
                stepModel = shippingProcessList.FirstOrDefault(q => q.SEQ_NO == processModel.SEQ_NO + 10);
            }
            else
            {//当前序号-10
                stepModel = shippingProcessList.FirstOrDefault(q => q.SEQ_NO == processModel.SEQ_NO - 10);
            }
            if (stepModel != null)
            {
                var stepCode = stepModel.EXECUTE_OPSTEP_SC.ToString();
                var udfList = udfRepo.GetByQuery(q => q.OOPS_GUID == shippingProcess.OOPS_GUID && q.EXECUTE_STEP_CODE == stepCode);
                // Only the first matching owner setting row is considered, and it needs both a
                // CHECK_FUNCTION and IS_AUTO_EXECUTE set to "Y".
                if (udfList != null && udfList.Count > 0 && !String.IsNullOrEmpty(udfList[0].CHECK_FUNCTION) && udfList[0].IS_AUTO_EXECUTE == "Y")
                {
                    // CHECK_FUNCTION is used as the primary key of customized_function.
                    var udfFunModel = udfFunRepo.GetByID(udfList[0].CHECK_FUNCTION);
                    if (udfFunModel != null && !String.IsNullOrEmpty(udfFunModel.CALL_NAME))
                    {
                        return udfFunModel.CALL_NAME;
                    }
                }
            }
            // The no-match result is an empty string, never null.
            return "";
        }

        /// <summary>
        /// 自动打包
        /// </summary>
        /// <returns></returns>
        private void AutoPackingOfWholePackage(IWmsWorkContext unity, string shippingOrderId, int statusId)
        {
            // This is the carton size used when the pack has no detail rows: one unit per carton.
            const int oo = 1;
            // Turns every pick line of the order into full cartons of its pack's carton quantity.
            // It then raises reviewed quantities, updates line, order and process statuses, and
            // the closing step saves all of it at once.
            var scmUnitWork = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            var shippingOrderRepository = unity.Resolve<CrudRepository<shipping_order>>();
            var shippingOrderDetailRepository = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var shippingPickDetailRepository = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            var shippingTradePartnerRepository = unity.Resolve<CrudRepository<shipping_trade_partner>>();
            var shippingProcessRepository = unity.Resolve<CrudRepository<shipping_process>>();
            var shippingProcessListRepository = unity.Resolve<CrudRepository<shipping_process_list>>();
            var reviewService = unity.Resolve<ReviewService>();
            var user = UserContext.GetLoginUser();
            // The code assumes the order exists. Its header is dereferenced later without a null
            // check.
            var shippingOrderTemp = shippingOrderRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrderId).FirstOrDefault();
            var shippingOrderDetailList = shippingOrderDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrderId);
            var shippingPickDetailList = shippingPickDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrderId).ToList();
            var shippingPackingList = new List<shipping_packing>();
            var shippingPackingDetailList = new List<shipping_packing_detail>();
            var shippingPackingDetailListList = new List<shipping_packing_detail_list>();
            var shippingPackingItem = new shipping_packing();
            // At most one packing header is created per call, and only when the order has pick
            // lines. Every carton below is attached to this header.
            if (shippingPickDetailList.Count > 0)
            {
                // The packing id comes from the shared number generator, and every carton row
                // below copies it.
                shippingPackingItem.SHIPPING_PACKING_ID = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PACKING", null);
                shippingPackingItem.PACKING_STATUS_SC = OrderStatus.Reviewed;
                shippingPackingItem.PACKING_TYPE_SC = "";
                var shippingPackingTemp = new ShippingOrderEditDTO();
                // The order is mapped first and the trade partner second, so partner fields
                // overwrite order fields wherever both map onto the DTO.
                WmsAutoMapper.Mapper.Map(shippingOrderTemp, shippingPackingTemp);
                var tradePartner = shippingTradePartnerRepository.GetByID(shippingOrderTemp.SHIPPING_ORDER_ID);
                if (tradePartner != null)
                {
                    WmsAutoMapper.Mapper.Map(tradePartner, shippingPackingTemp);
                }
                shippingPackingItem.SHIPPING_ORDER_ID = shippingPackingTemp.SHIPPING_ORDER_ID;
                shippingPackingItem.EXTERNAL_ORDER_ID = shippingPackingTemp.EXTERNAL_ORDER_ID;
                shippingPackingItem.WAYBILL_NO = shippingPackingTemp.WAYBILL_NO;
                shippingPackingItem.OWNER_ID = shippingPackingTemp.OWNER_ID;
                shippingPackingItem.OWNER_NAME = "";
                shippingPackingItem.CUSTOMER_ID = shippingPackingTemp.CUSTOMER_ID;
                shippingPackingItem.CUSTOMER_NAME = shippingPackingTemp.CUSTOMER_NAME;
                shippingPackingItem.CARRIER_ID = shippingPackingTemp.CARRIER_ID;
                shippingPackingItem.CARRIER_NAME = shippingPackingTemp.CARRIER_NAME;
                shippingPackingItem.TOTAL_PACKING_QTY = 0m;
                shippingPackingItem.TOTAL_CARTON_COUNT = 0m;
                //公共自动填充方法
                AutoFillModelData(shippingPackingItem);
                shippingPackingList.Add(shippingPackingItem);
            }
            pack packTemp = null;
            foreach (var item in shippingPickDetailList)
            {
                // The pack and its detail rows come from the cache. When the pack is missing,
                // packTemp is null and the fallback carton size applies.
                packTemp = CacheMethod.GetPack(item.PACK_ID, unity);
                if (packTemp != null)
                    packTemp.pack_detail = CacheMethod.GetPackDetailList(item.PACK_ID, unity).ToList();
                // The PACK_QTY of the level "3" pack detail row is used as the full-carton
                // quantity.
                var wholepackPackQty = packTemp?.pack_detail?.FirstOrDefault(q => q.PACK_LEVEL == "3") == null ? oo : packTemp.pack_detail.FirstOrDefault(q => q.PACK_LEVEL == "3").PACK_QTY;
                // Only whole cartons are packed. Floor drops the remainder, and a null quotient
                // counts as 0 cartons. For example, with PICKED_QTY 25 and a carton size of 12: 2
                // cartons, 24 packed, 1 left unpacked.
                var packingCount = Math.Floor(item.PICKED_QTY / wholepackPackQty ?? 0m);
                var maxPackedQty = packingCount * wholepackPackQty;
                // The header totals add up every pick line, so they cover the whole order.
                shippingPackingItem.TOTAL_PACKING_QTY = shippingPackingItem.TOTAL_PACKING_QTY + maxPackedQty;
                shippingPackingItem.TOTAL_CARTON_COUNT = shippingPackingItem.TOTAL_CARTON_COUNT + packingCount;
                // Each carton produces one packing detail and one detail-list line. Both carry the
                // same CARTON_NO.
                for (int i = 0; i < packingCount; i++)
                {
                    var shippingPackingDetailItem = new shipping_packing_detail();
                    shippingPackingDetailItem.SHIPPING_PACKING_ID = shippingPackingItem.SHIPPING_PACKING_ID;
                    // Each iteration asks for a fresh carton number within the same unit of work,
                    // so numbers run on across all pick lines of the order.
                    shippingPackingDetailItem.CARTON_NO = reviewService.CustomerGenNext_CartonNo(shippingPackingItem.CUSTOMER_ID,
                        shippingPackingItem.SHIPPING_ORDER_ID, unity, scmUnitWork); //按客户分箱号
                    shippingPackingDetailItem.SHIPPING_ORDER_ID = shippingPackingItem.SHIPPING_ORDER_ID;
                    shippingPackingDetailItem.EXTERNAL_ORDER_ID = shippingPackingItem.EXTERNAL_ORDER_ID;
                    shippingPackingDetailItem.WAYBILL_NO = shippingPackingItem.WAYBILL_NO;
                    shippingPackingDetailItem.CARTON_TYPE = "";
                    // Each carton holds exactly one full carton quantity, and the remainder left
                    // by Floor gets no carton.
                    shippingPackingDetailItem.CARTON_QTY = wholepackPackQty;
                    shippingPackingDetailItem.SEAL_NO = "";
                    shippingPackingDetailItem.LENGTH = 0m;
                    shippingPackingDetailItem.WIDTH = 0m;
                    shippingPackingDetailItem.HEIGHT = 0m;
                    shippingPackingDetailItem.VOLUME = 0m;
                    shippingPackingDetailItem.GROSS_WGT = 0m;
                    shippingPackingDetailItem.NET_WGT = 0m;
                    shippingPackingDetailItem.IS_ACTIVE = "Y";
                    shippingPackingDetailItem.CARTON_STATUS = CartonStatus.Complete;
                    // The reviewer is the logged-in user, so this method requires a user session.
                    shippingPackingDetailItem.REVIEW_BY = user.UserID;
                    shippingPackingDetailItem.REVIEW_DATE = DateTime.Now;
                    //公共自动填充方法
                    AutoFillModelData(shippingPackingDetailItem);
                    shippingPackingDetailList.Add(shippingPackingDetailItem);
                    var shippingPackingDetailListItem = new shipping_packing_detail_list();
                    // Format "N" yields 32 hexadecimal digits with no hyphens.
                    shippingPackingDetailListItem.GUID = Guid.NewGuid().ToString("N");
                    shippingPackingDetailListItem.CARTON_NO = shippingPackingDetailItem.CARTON_NO;
                    shippingPackingDetailListItem.SHIPPING_PACKING_ID = shippingPackingDetailItem.SHIPPING_PACKING_ID; ;
                    shippingPackingDetailListItem.SKU_ID = item.SKU_ID;
                    shippingPackingDetailListItem.SKU_NAME = item.SKU_NAME;
                    shippingPackingDetailListItem.PACKING_QTY = wholepackPackQty; ;
                    shippingPackingDetailListItem.PACK_ID = item.PACK_ID;
                    shippingPackingDetailListItem.UOM_ID = item.UOM_ID;
                    shippingPackingDetailListItem.EA_UOM_ID = item.EA_UOM_ID;
                    shippingPackingDetailListItem.PACK_QTY = item.PACK_QTY;
                    shippingPackingDetailListItem.BARCODE = "";
                    //公共自动填充方法
                    AutoFillModelData(shippingPackingDetailListItem);
                    shippingPackingDetailListList.Add(shippingPackingDetailListItem);
                }
                // Each pick line is expected to match an order line through ORDER_LINE_ID. The
                // result is dereferenced without a null check.
                var shippingOrderDetailItem = shippingOrderDetailList.FirstOrDefault(q => q.LINE_ID == item.ORDER_LINE_ID);
                // The amount is added rather than assigned. Several pick lines for the same order
                // line therefore add up their packed quantities.
                shippingOrderDetailItem.REVIEWED_QTY = CommonMethod.GetDecPlus(shippingOrderDetailItem.REVIEWED_QTY, maxPackedQty);
                // The order total grows by the same packed amount as the line, which keeps it
                // equal to the sum of the line increments.
                shippingOrderTemp.TOTAL_REVIEWED_QTY = CommonMethod.GetDecPlus(shippingOrderTemp.TOTAL_REVIEWED_QTY,
                    maxPackedQty);
                // Status is changed only when something was reviewed. A line with REVIEWED_QTY of
                // 0 keeps its current status.
                if (shippingOrderDetailItem.REVIEWED_QTY > 0 && shippingOrderDetailItem.REVIEWED_QTY >= shippingOrderDetailItem.ORDER_QTY)
                    shippingOrderDetailItem.ORDER_STATUS_SC = OrderStatus.Reviewed;
                else if (shippingOrderDetailItem.REVIEWED_QTY > 0 && shippingOrderDetailItem.REVIEWED_QTY < shippingOrderDetailItem.ORDER_QTY)
                    shippingOrderDetailItem.ORDER_STATUS_SC = OrderStatus.PartReviewed;
            }

            // AddRange only tracks the new rows. Nothing is written to the database until Commit
            // at the end, so the status changes below go out together with the packing rows.
            if (shippingPackingList.Count > 0)
                scmUnitWork.DataContext.shipping_packing.AddRange(shippingPackingList);
            if (shippingPackingDetailList.Count > 0)
                scmUnitWork.DataContext.shipping_packing_detail.AddRange(shippingPackingDetailList);
            if (shippingPackingDetailListList.Count > 0)
                scmUnitWork.DataContext.shipping_packing_detail_list.AddRange(shippingPackingDetailListList);

            //出库单流程状态修改
            var shippingProcessList = shippingProcessListRepository.GetByQuery(d => d.ORDER_ID == shippingOrderId).ToList();
            // The step that matches the status id passed in is closed. Its begin and end times are
            // both set to now.
            var shippingProcessItem = shippingProcessList.Find(q => q.EXECUTE_OPSTEP_SC == statusId);
            // No matching step is simply skipped, and the rest of the processing continues.
            if (shippingProcessItem != null)
            {
                shippingProcessItem.PROCESS_STATUS = ProcessStatus.Complete;
                shippingProcessItem.EXECUTE_E_DATE = DateTime.Now;
                shippingProcessItem.EXECUTE_B_DATE = DateTime.Now;
            }
            // The order's process header is keyed by the shipping order id and holds the
            // operation-flow summary.
            var shippingProcessTemp = shippingProcessRepository.GetByID(shippingOrderId);
            // The operation flow is computed here after the current step is closed. It is computed
            // again below once the Reviewed step has been updated.
            shippingProcessTemp.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(shippingOrderId, shippingProcessTemp.ORDER_OPERATION_FLOW, shippingProcessList, "OT");

            // This is an exact equality check. Any difference from the ordered total, above or
            // below, leaves the order and the packing header as PartReviewed.
            if (shippingOrderTemp.TOTAL_REVIEWED_QTY == shippingOrderTemp.TOTAL_ORDER_QTY)
            {
                shippingOrderTemp.ORDER_STATUS_SC = OrderStatus.Reviewed;
            }
            else
            {
                shippingPackingItem.PACKING_STATUS_SC = OrderStatus.PartReviewed;
                shippingOrderTemp.ORDER_STATUS_SC = OrderStatus.PartReviewed;
            }
            // The flow is assumed to contain a step whose EXECUTE_OPSTEP_SC equals
            // OrderStatus.Reviewed, because it is dereferenced below without a null check.
            var shippingProcessListReviewed = shippingProcessList.Find(q => q.EXECUTE_OPSTEP_SC == OrderStatus.Reviewed);
            // A fully reviewed order closes the Reviewed step. A partly reviewed order only marks
            // it Processing, and its end date is left unset.
            if (shippingOrderTemp.ORDER_STATUS_SC == OrderStatus.Reviewed)
            {
                shippingProcessListReviewed.PROCESS_STATUS = ProcessStatus.Complete;
                shippingProcessListReviewed.EXECUTE_E_DATE = DateTime.Now;
                shippingProcessListReviewed.EXECUTE_B_DATE = DateTime.Now;
            }
            else if (shippingOrderTemp.ORDER_STATUS_SC == OrderStatus.PartReviewed)
            {
                shippingProcessListReviewed.PROCESS_STATUS = ProcessStatus.Processing;
                shippingProcessListReviewed.EXECUTE_B_DATE = DateTime.Now;
            }

            // The flow is recomputed so that it reflects the Reviewed step state set just above.
            shippingProcessTemp.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(shippingOrderId, shippingProcessTemp.ORDER_OPERATION_FLOW, shippingProcessList, "OT");
            // A single commit saves the packing rows, the detail quantities and statuses, the
            // order totals and the process changes together.
            scmUnitWork.Commit(true);
        }
    }
}
