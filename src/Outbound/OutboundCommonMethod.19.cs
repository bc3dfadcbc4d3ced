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
        private Dictionary<String, IAllocateCustomizedProcess> BuildCustomizedProcess(IWmsWorkContext workContext, List<allocate_rule_detail> ruleDetailList)
        {
            // 获取规则明细中 使用定制化类型的列表 取CALL_NAME
            // 没有就返回
            var ruleCallNames = ruleDetailList.Where(w => !string.IsNullOrEmpty(w.PROCESS_LOGIC_SC) && w.PROCESS_LOGIC_SC == "CustomizedDll"
                && !string.IsNullOrEmpty(w.RULE_CALL_NAME)).Select(s => s.RULE_CALL_NAME).ToList();

            // 查询被引用的函数实现
            var customizedList = workContext.Resolve<CrudRepositoryBase>().GetQueryableByQuery<customized_function>(p => ruleCallNames.Contains(p.FUNCTION_CODE)
            && p.IS_ACTIVE == "Y" && p.FUNCTION_TYPE == "CustomizedDll").
            Select(s => new { CALL_NAME = s.CALL_NAME, FUNCTION_CODE = s.FUNCTION_CODE }).ToList();

            if (StringHelper.IsEmpty(customizedList))
            {
                return new Dictionary<string, IAllocateCustomizedProcess>();
            }

            // 执行反射创建对象
            var funcInstanceList = customizedList.Select(s =>
            {
                try
                {

                    var type = Type.GetType(s.CALL_NAME);
                    if (type == null)
                    {
                        return null;
                    }
                    return new
                    {
                        Instance = Activator.CreateInstance(type, workContext) as IAllocateCustomizedProcess,
                        FUNCTION_CODE = s.FUNCTION_CODE
                    };
                }
                catch (Exception e)
                {
                    LogEx.LogError(string.Format("构建定制化处理类构造异常:[{0}]", s), e);
                    return null;
                }

            }).Where(w => w != null);
            return funcInstanceList.ToDictionary(t => t.FUNCTION_CODE, v => v.Instance);
        }

        /// <summary>
        /// 判断是否是已分配
        /// </summary>
        private bool OrderAllocated(Object allocateData)
        {
            var dataType = allocateData.GetType();
            return dataType.BaseType == typeof(shipping_order_detail) || dataType == typeof(shipping_order_detail)
                || dataType.BaseType == typeof(v_shipping_detail_list) || dataType == typeof(v_shipping_detail_list);
        }

        private string ProcessDatetimeTypeLotAttribute(string fieldName, string filterValue, string alphaprefix, string dbType, string op)
        {
            string strDateTimeCond = string.Empty;
            DateTime convertstart;
            DateTime.TryParse(filterValue, out convertstart);
            if (convertstart != DateTime.MinValue)
            {
                string filterstart = convertstart.ToString("yyyy/MM/dd HH:mm:ss");
                if (dbType.Equals(ResolveName.ExecuteSql_Oracle))
                {
                    strDateTimeCond = " AND {0}.{1} {2} to_date('{3}','yyyy/MM/dd HH24:mi:ss') ";
                }
                else
                {
                    strDateTimeCond = " AND {0}.{1} {2} '{3}' ";
                }
                strDateTimeCond = string.Format(strDateTimeCond, alphaprefix, fieldName, op, filterstart);
            }
            return strDateTimeCond;
        }

        private string ProcessDatetimeTypeForcedMatchingLotAttribute(string fieldName, string alphaprefix, string dbType)
        {
            string strDateTimeCond = string.Empty;

            if (dbType.Equals(ResolveName.ExecuteSql_Oracle))
            {
                strDateTimeCond = "  AND ({0} = 'to_date('{DateTime.MinValue}','yyyy/MM/dd HH24:mi:ss')' OR {0} IS NULL) ";
            }
            else
            {
                strDateTimeCond = " AND ({0} = '{DateTime.MinValue}' OR {0} IS NULL) ";
            }
            strDateTimeCond = string.Format(strDateTimeCond, alphaprefix + "." + fieldName);
            return strDateTimeCond;
        }

        private StringBuilder BuildForcedMatchingLotAttribute(object lotModel, string alphaprefix, IWmsWorkContext unity, string forcedMatching,
            StringBuilder strCondition = null)
        {
            var strBuilder = new StringBuilder();

            if (lotModel == null || String.IsNullOrEmpty(forcedMatching))
            {
                return strBuilder;
            }
            string dbType = CommonMethod.GetDatabaseType(unity);

            //所有的批属性字段
            var allLotAttributes = lotModel.GetType().GetProperties();

            //强制匹配的批属性
            var conditions = forcedMatching.Split(',').ToList();

            var forcedMatchingProperties = allLotAttributes.Where(n => conditions.Contains(n.Name));
            foreach (var itemCondition in conditions)
            {
                var itemProperty = forcedMatchingProperties.FirstOrDefault(f => f.Name == itemCondition);
                if (itemProperty != null)
                {
                    var lotAttributeValue = itemProperty.GetValue(lotModel, null);

                    //未输入或者数字类型值为0
                    if (lotAttributeValue == null ||
                        ((itemProperty.PropertyType == typeof(decimal) ||
                        itemProperty.PropertyType == typeof(decimal?) ||
                        itemProperty.PropertyType == typeof(int) ||
                        itemProperty.PropertyType == typeof(int?)) && (!decimal.TryParse(lotAttributeValue.ToString(), out var numericValue) || numericValue == 0)))
                    {
                        if (itemProperty.PropertyType == typeof(DateTime) ||
                            itemProperty.PropertyType == typeof(DateTime?))
                        {
                            ProcessDatetimeTypeForcedMatchingLotAttribute(itemCondition, "LOT_ATTRIBUTE", dbType);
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
                lotAttributeProperies = lotAttributeProperies.Where(w => stockupTrackFields.Contains(w)).ToList();
            }

            var lotAttributes = objmodel.GetType().GetProperties().Where(n => lotAttributeProperies.Contains(n.Name)).ToList();
            string dbType = unity.Resolve<WHConfigQueryDTO>().WH_DATABASE_TYPE.ToUpper();
            foreach (var item in lotAttributes)
            {
                var itemObjValue = item.GetValue(objmodel, null);

                if (itemObjValue == null)
                {
                    continue;
                }

                string itemVal = itemObjValue.ToString();
                if (string.IsNullOrEmpty(itemVal) || (
                    (item.PropertyType == typeof(decimal) || item.PropertyType == typeof(decimal?) ||
                     item.PropertyType == typeof(int) || item.PropertyType == typeof(int?)) && (!decimal.TryParse(itemVal, out var numericValue) || numericValue == 0)))
                {
                    continue;
                }

                if (item.Name == "PRODUCE_DATE")
                {
                    var strDateTimeCond = ProcessDatetimeTypeLotAttribute(item.Name, itemVal, alphaprefix, dbType, ">=");
                    if (!string.IsNullOrEmpty(strDateTimeCond))
                    {
                        strBuilder.Append(strDateTimeCond);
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
                    if (lotAttrTypes.ContainsKey(item.Name) && lotAttrTypes[item.Name] == "50")
                    {
                        strBuilder.Append(string.Format(" AND {0}.{1} IN ('{2}')", alphaprefix, item.Name, itemVal.Replace("'", "''").Replace(",", "','")));
                    }
                    else
                    {
                        strBuilder.Append(string.Format(" AND {0}.{1} = '{2}'", alphaprefix, item.Name, itemVal.Replace("'", "''")));
                    }
                    strCondition?.AppendFormat("{0}:{1}", item.Name, itemVal);
                }
            }
            return strBuilder.Append(BuildLotAttrConstraintSql(objmodel, lotAttrTypes)).ToString();
        }

        /// <summary>
        /// 获取批属性类型
        /// </summary>
        private Dictionary<string, string> GetLotAttrTypes()
        {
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

            if (model is v_shipping_detail_list)//释放策略用到的视图
            {
                constraintId = (model as v_shipping_detail_list).LOTATTR_CONSTRAINT_ID;
            }
            else if (model is shipping_detail_lot)
            {
                var shippingDetailLot = model as shipping_detail_lot;
                var shippingDetail = db.GetByID<shipping_order_detail>(shippingDetailLot.SHIPPING_ORDER_ID, shippingDetailLot.LINE_ID);
                constraintId = shippingDetail?.LOTATTR_CONSTRAINT_ID;
            }

            if (!string.IsNullOrEmpty(constraintId))
            {
                var constrainList = db.GetByQuery<constraints_detail>(x => x.CONSTRAINT_ID == constraintId);
                if (constrainList.Any())
                {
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
                            sqlWhere = sqlWhere.Replace(fieldName, "CAST(" + fieldName + "  AS DECIMAL)");
                        }
                    }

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
                if (udfList != null && udfList.Count > 0 && !String.IsNullOrEmpty(udfList[0].CHECK_FUNCTION) && udfList[0].IS_AUTO_EXECUTE == "Y")
                {
                    var udfFunModel = udfFunRepo.GetByID(udfList[0].CHECK_FUNCTION);
                    if (udfFunModel != null && !String.IsNullOrEmpty(udfFunModel.CALL_NAME))
                    {
                        return udfFunModel.CALL_NAME;
                    }
                }
            }
            return "";
        }
    }
}
