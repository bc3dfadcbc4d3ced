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

            // Any parse or dynamic-binding failure falls through to the catch and leaves result
            // false. A malformed setting therefore disables decryption instead of throwing.
            try
            {
                 rulesObj = JsonEx.JsonConvert.DeserializeObject<dynamic>(rulesStr);

                //用Udf15作比较
                var configRule = rulesObj.Udf15;

                // The setting JSON must carry a non-empty Udf15. Without it no document of this
                // owner is treated as encrypted.
                if (configRule == null || configRule.ToString() == null || string.IsNullOrEmpty(configRule.ToString())) 
                    return result;

                //拿单据的Udf15
                string docUdf15FieldName = (processType == "Receipt") ? "R_UDF15" : "SO_UDF15";
                // A missing property and an empty value both yield false, so a DTO type without
                // R_UDF15 or SO_UDF15 is never treated as encrypted.
                var docRuleVal = typeof(T).GetProperty(docUdf15FieldName)?.GetValue(DtoModel);

                if (docRuleVal == null || string.IsNullOrEmpty(docRuleVal.ToString())) 
                    return result;

                //当系统设置改变时候就不解密处理单据
                if (configRule.ToString() != docRuleVal.ToString()) 
                    return result;

 
                dynamic orderTypeRule = null;
                if (processType == "Receipt")
                {
                    orderTypeRule = rulesObj.ReceiptType;
                }
                else
                {
                    orderTypeRule = rulesObj.OrderType;
                }

                string ruleStr = orderTypeRule?.ToString();

                // An empty or absent ReceiptType/OrderType list means every order type qualifies
                // once the Udf15 values match.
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
            // The fields are rewritten only when IsPIM holds; otherwise the same instance is
            // returned untouched.
            if (!IsPIM(orderType, ownerId, processType, DtoModel))
                return DtoModel;

            
            // Both names of every pair are collected so that one reflection pass finds the source
            // and target properties.
            var allFields = fields.Keys.Union(fields.Values);
            var properties = typeof(T).GetProperties()
                                                .Where(n => allFields.Contains(n.Name))
                                                .ToList();

            foreach (var item in fields)
            {
                var fullTextProperty = properties.FirstOrDefault(n => n.Name == item.Key);
                var encryTextProperty = properties.FirstOrDefault(n => n.Name == item.Value);
                // A pair is skipped silently when either property is absent on T.
                if (fullTextProperty != null && encryTextProperty != null)
                {
                    // The value of the property named by the dictionary value is copied into the
                    // property named by the key, overwriting it. For orders, ENCRYPT_CUSTOMER_NAME
                    // is copied into CUSTOMER_NAME. If the two property types differ, SetValue
                    // throws.
                    fullTextProperty.SetValue(DtoModel, encryTextProperty.GetValue(DtoModel));
                }
            }

            return DtoModel;
        }

        public static Dictionary<string, string> BuildReceiptPimDtoField()
        {
            // Key is the field to restore; value is the field holding its replacement.
            Dictionary<string, string> IN_PIM_FIELDS = new Dictionary<string, string>() {
                 { "R_UDF10", "R_UDF31"},
                 { "R_UDF11", "R_UDF32"},
                 { "R_UDF12", "R_UDF33"}
            };
            return IN_PIM_FIELDS;
        }

        public static Dictionary<string, string> BuildOrderPimDtoField()
        {
            // Pairs are not name-for-name: CUSTOMER_FAX takes ENCRYPT_CUSTOMER_TEL and
            // CUSTOMER_PHONE takes ENCRYPT_CUSTOMER_MOBILE.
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

        //获取并设置批属性默认值
        public static T SetLotAttrDefault<T>(IWmsWorkContext unity, T model, string whtype, string skuownerid, string ownerid, string skuid) where T : new()
        {

            //把lottemplate里面的东西取出来放到listLotTEmplate里

            var lotTempldateRepo = unity.Resolve<CrudRepository<lot_template_detail>>();
            var dbContext = unity.Resolve<UnitOfWork<scmwmsContext>>();


            // An empty sku owner falls back to the document owner for the SKU lookup.
            if (string.IsNullOrEmpty(skuownerid)) skuownerid = ownerid;

            // The query uses AsNoTracking, so assigning the owner's template id to skuModel below
            // only affects this call. SaveChanges does not persist it.
            sku skuModel = dbContext.DataContext.skus
                .AsNoTracking()
                .Where(w => w.OWNER_ID == skuownerid && w.SKU_ID == skuid)
                .FirstOrDefault();

            // If no SKU is found, the model is returned with no defaults applied.
            if (skuModel != null)
            {
                //商品没有LOT_TEMPLATE_ID时，用货主的
                if (string.IsNullOrEmpty(skuModel.LOT_TEMPLATE_ID))
                {
                    owner ot = dbContext.DataContext.owners
                            .AsNoTracking()
                            .Where(w => w.OWNER_ID == ownerid)
                            .FirstOrDefault();
                    skuModel.LOT_TEMPLATE_ID = ot.LOT_TEMPLATE_ID;
                }

                if (!string.IsNullOrEmpty(skuModel.LOT_TEMPLATE_ID))
                {
                    // Only template rows that are web-visible or mandatory on inbound supply
                    // defaults.
                    List<lot_template_detail> lotTempldateDetailList = lotTempldateRepo.GetByQuery(
                        q => q.LOT_TEMPLATE_ID == skuModel.LOT_TEMPLATE_ID
                        && (q.LOT_ATTR_WEB_VISIBLE.Equals("Y") || q.LOT_ATTR_MANDATORY_IN.Equals("Y"))
                    ).ToList();

                    if (lotTempldateDetailList.Count > 0)
                    {
                        PropertyInfo[] properties = typeof(T).GetProperties();
                        foreach (var lottempldateItem in lotTempldateDetailList)
                        {

                            //用Lotattribute类的字段(或属性)与lottempplate里的lot_attr_field相等的
                            var item = properties.FirstOrDefault(f => f.Name == lottempldateItem.LOT_ATTR_FIELD);

                            if (item != null)
                            {
                                var val = item.GetValue(model, null);
                                // Only empty values are filled, so values the caller already set
                                // are never overwritten.
                                if (val == null || val.ToString() == "" || CheckIsNull(val.ToString()))
                                {
                                    //预设值一个变量为空，准备赋默认值
                                    string defaultStr = null;

                                    //若是入库
                                    if (whtype == "IN")
                                    {
                                        //看批次模板里面的该字段是否有对应的入库默认值
                                        if (!string.IsNullOrEmpty(lottempldateItem.LOT_ATTR_DEFAULT_IN))
                                        {
                                            defaultStr = lottempldateItem.LOT_ATTR_DEFAULT_IN;
                                        }
                                    }
                                    //若是出库
                                    else if (whtype == "OT")
                                    {
                                        //看批次模板里面的该字段是否有对应的出库库默认值
                                        if (!string.IsNullOrEmpty(lottempldateItem.LOT_ATTR_DEFAULT_OT))
                                        {
                                            defaultStr = lottempldateItem.LOT_ATTR_DEFAULT_OT;
                                        }
                                    }
                                    //把定制SP和批属性筛选的值放这里
                                    else if (lottempldateItem.LOT_ATTR_TYPE != LOT_ATTR_TYPE.DYNAMIC && lottempldateItem.LOT_ATTR_TYPE != LOT_ATTR_TYPE.QUERYWINDOW)
                                    {
                                        if (!string.IsNullOrEmpty(lottempldateItem.LOT_ATTR_VALUE))
                                        {
                                            defaultStr = lottempldateItem.LOT_ATTR_VALUE;
                                        }
                                    }


                                    if (!string.IsNullOrEmpty(defaultStr))
                                    {
                                        try
                                        {
                                            // The default is stored as text and is converted to
                                            // the property's type. For example, "2" becomes int 2
                                            // for an int property. A text that cannot be converted
                                            // raises a BusinessException naming the template, the
                                            // field and the target type.
                                            TypeConverter converter = TypeDescriptor.GetConverter(item.PropertyType);
                                            item.SetValue(model, converter.ConvertFrom(defaultStr));
                                        }
                                        catch (Exception)
                                        {
                                            throw new BusinessException(
                                                string.Format(Quantum.FrameWorkCore.WebUI.C.R("COMMON_LOT_DEFAULT_VALUE"), skuModel.LOT_TEMPLATE_ID, Quantum.FrameWorkCore.WebUI.C.R(item.Name), item.PropertyType.FullName));
                                        }
                                    }
                                }
                            }
                        }

                    }

                }
            }

            return model;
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

            // The method always returns the model unchanged; the rule parameters are not read.
            return model;//没有维护默认值，就返回原model
        }

        /// <summary>
        /// 设置当前用户信息
        /// </summary>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        public static void SetLogicalLoginUser(DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            UserContext.SetLogicalLoginUser(loginUser, "");
            // The session id is set after the login user is set.
            UserContext.SetUserSessionID(userssid);
        }

        /// <summary>
        /// 权限验证
        /// </summary>
        /// <param name="loginUser"></param>
        /// <returns></returns>
        public static DTO_LOGIN_USER_INFO CheckExtRight(DTO_LOGIN_USER_INFO loginUser)
        {
            // GetExtRight works on the passed object, and that same instance is returned.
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
            // Math.Round without a MidpointRounding argument rounds midpoints to even. For
            // example, 0.0000025 becomes 0.000002 and 0.0000035 becomes 0.000004.
            return Math.Round(v, 6);
        }
    }
}
