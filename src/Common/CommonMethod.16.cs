/*
 * Decides whether a receipt or order DTO matches an owner's rule from setting SYS-10186 and, if
 * so, copies values between paired DTO properties by reflection; it also holds small helpers for
 * default values, the login user context, right checks and rounding. DtoInfoPIM calls IsPIM first
 * and then uses one of the two maps from BuildReceiptPimDtoField or BuildOrderPimDtoField. IsPIM
 * parses the setting as JSON, compares its Udf15 with the document's R_UDF15 or SO_UDF15, and then
 * checks the order type list.
 */
using Dapper;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.Redis;
using System;
using System.Collections.Generic;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Quantum.FrameWorkCore.QueryOptions;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Common.DTOInfo;
using SCM.Contract.Common.MapperConverters;
using SCM.Contract.Configration.IService;
using Quantum.Framework;
using SCM.WMS7.Service.Common.MessageToWMS_SKUToWMS;
using SCM.WMS7.Service.Common.WebBaseService;
using Quantum.FrameWorkCore.WebApp.HttpClient;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.StrategyObjects;
using static Dapper.SqlMapper;
using System.Data;
using Quantum.Security.Encrypt;
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.Common.MessageConsumer_Custom;
using System.Data.Common;
using Quantum.Framework.QuantumContexts;
using Quantum.FrameWorkCore.UserSession;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {


        //入库单PIM加密处理规则，[需要加密|匹配礼品单] 业务类型处理规则的dtomodel就不要随意改动

        public static bool IsPIM<T>(string orderType,string ownerId, string processType, T DtoModel)
        {


            // Every early exit returns this false value, so a missing owner, a missing setting or
            // a mismatch all mean the model is left as it is.
            bool result = false;
  
            // 当没传ownerid就不加密处理单据
            if (string.IsNullOrEmpty(ownerId))
                return result;

            //这儿支持系统设置的业务类型策略处理,[需要加密|礼品单]
            string rulesStr = CacheSysSetting.GetSettingValue(Context.GetCurrentWorkContxt<IWmsWorkContext>(),
                    "SYS-10186", ownerId, false);
        

            //当没设置时候就不加密处理单据
            if (string.IsNullOrEmpty(rulesStr) || string.IsNullOrEmpty(rulesStr.Trim()))
                return result;

            
            dynamic rulesObj = null;

            try
            {
                 // If the JSON is malformed or a member access fails, the catch below swallows the
                 // exception and the result stays false.
                 rulesObj = JsonEx.JsonConvert.DeserializeObject<dynamic>(rulesStr);

                //用Udf15作比较
                var configRule = rulesObj.Udf15;

                if (configRule == null || configRule.ToString() == null || string.IsNullOrEmpty(configRule.ToString())) 
                    return result;

                //拿单据的Udf15
                string docUdf15FieldName = (processType == "Receipt") ? "R_UDF15" : "SO_UDF15";
                // When processType is "Receipt" this reads R_UDF15, and for any other value it
                // reads SO_UDF15. If T has no such property, the ?. operator gives null and the
                // method returns false.
                var docRuleVal = typeof(T).GetProperty(docUdf15FieldName)?.GetValue(DtoModel);

                // Both values are compared as strings. For example, a rule Udf15 of "A" and a
                // document value of "A" continue to the type check, while "A" against "B" returns
                // false.
                if (docRuleVal == null || string.IsNullOrEmpty(docRuleVal.ToString())) 
                    return result;

                //当系统设置改变时候就不解密处理单据
                if (configRule.ToString() != docRuleVal.ToString()) 
                    return result;

 
                dynamic orderTypeRule = null;
                // The same processType switch picks the ReceiptType list or the OrderType list
                // from the rule.
                if (processType == "Receipt")
                {
                    orderTypeRule = rulesObj.ReceiptType;
                }
                else
                {
                    orderTypeRule = rulesObj.OrderType;
                }

                string ruleStr = orderTypeRule?.ToString();

                // A missing or empty type list matches every order type. Otherwise the list is
                // split on commas without trimming, so "SO,GIFT" matches "GIFT", but "SO, GIFT"
                // does not.
                if (string.IsNullOrEmpty(ruleStr)) 
                    { result = true; }
                else if (ruleStr.Split(',').Contains(orderType))
                    { result = true; }


            }
            catch(Exception) {
                //解析异常跳过
            }
            return result;
        }

        /// <summary>
        /// 如果有加密处理，使用DtoModel的加密信息还原真实数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="DtoModel"></param>
        /// <param name="ownerId"></param>
        /// <param name="processType"></param>
        /// <param name="fields"></param>万一以后对应的字段有变，可以不同指定
        /// <returns></returns>
        public static T DtoInfoPIM<T>(T DtoModel,string orderType, string ownerId,string processType, Dictionary<string, string> fields)
        {
            // fields is not read until after this check, but it must be non-null once IsPIM
            // returns true, or the Union call below throws.
            if (!IsPIM(orderType, ownerId, processType, DtoModel))
                return DtoModel;

            
            // Both key and value names are gathered so that the property list holds the target and
            // the source of each pair.
            var allFields = fields.Keys.Union(fields.Values);
            var properties = typeof(T).GetProperties()
                                                .Where(n => allFields.Contains(n.Name))
                                                .ToList();

            foreach (var item in fields)
            {
                // The key names the property being written and the value names the property it is
                // read from. A pair is skipped if either property is missing on T.
                var fullTextProperty = properties.FirstOrDefault(n => n.Name == item.Key);
                var encryTextProperty = properties.FirstOrDefault(n => n.Name == item.Value);
                if (fullTextProperty != null && encryTextProperty != null)
                {
                    fullTextProperty.SetValue(DtoModel, encryTextProperty.GetValue(DtoModel));
                }
            }

            return DtoModel;
        }

        public static Dictionary<string, string> BuildReceiptPimDtoField()
        {
            // Each call builds a new dictionary, so a caller may change it safely. R_UDF10 to
            // R_UDF12 take their values from R_UDF31 to R_UDF33.
            Dictionary<string, string> IN_PIM_FIELDS = new Dictionary<string, string>() {
                 { "R_UDF10", "R_UDF31"},
                 { "R_UDF11", "R_UDF32"},
                 { "R_UDF12", "R_UDF33"}
            };
            return IN_PIM_FIELDS;
        }

        public static Dictionary<string, string> BuildOrderPimDtoField()
        {
            // The pairs are not name-for-name: CUSTOMER_FAX is read from ENCRYPT_CUSTOMER_TEL, and
            // CUSTOMER_PHONE is read from ENCRYPT_CUSTOMER_MOBILE.
            Dictionary<string, string> OUT_PIM_FIELDS = new Dictionary<string, string>() {
                 { "CUSTOMER_NAME", "ENCRYPT_CUSTOMER_NAME"},
                 { "CUSTOMER_FAX", "ENCRYPT_CUSTOMER_TEL"},
                 { "CUSTOMER_PHONE", "ENCRYPT_CUSTOMER_MOBILE" },
                 { "CUSTOMER_COUNTRY", "ENCRYPT_CUSTOMER_COUNTRY"},
                 { "CUSTOMER_ADDRESS", "ENCRYPT_CUSTOMER_ADDRESS"},
                 { "CUSTOMER_STATE","ENCRYPT_CUSTOMER_STATE"}
            };
            return OUT_PIM_FIELDS;
        }

        /// <summary>
        /// 获取默认值并赋值
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="ordertype"></param>
        /// <param name="ownerid"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public static T SetDefaultValue<T>(IWmsWorkContext unity, T model, string ordertype, string ownerid, string ruleid
            , data_default_rule dataDefaultRule = null, List<data_default_rule_detail> dataDefaultRuleDetailList = null, List<data_default_rule_setting> dataDefaultRuleSettingList = null) where T : new()
        {

            // None of the rule parameters are read, so the model passed in is always returned
            // unchanged.
            return model;//没有维护默认值，就返回原model
        }

        /// <summary>
        /// 设置当前用户信息
        /// </summary>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        public static void SetLogicalLoginUser(DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // The user is set with an empty second argument, and then the session id is stored
            // separately.
            UserContext.SetLogicalLoginUser(loginUser, "");
            UserContext.SetUserSessionID(userssid);
        }

        /// <summary>
        /// 权限验证
        /// </summary>
        /// <param name="loginUser"></param>
        /// <returns></returns>
        public static DTO_LOGIN_USER_INFO CheckExtRight(DTO_LOGIN_USER_INFO loginUser)
        {
            // The result of GetExtRight is not used, and the same loginUser instance is returned.
            GetExtRight(loginUser);
            return loginUser;
        }

        /// <summary>
        /// 保留六位小数 四舍五入
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static decimal Cutout(decimal v)
        {
            // Math.Round with no mode uses midpoint-to-even rounding, so 1.0000005 gives 1.000000
            // and 1.0000015 gives 1.000002.
            return Math.Round(v, 6);
        }
    }
}
