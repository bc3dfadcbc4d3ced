/*
 * Records a weight on a shipping order's user-defined fields. Init turns an explicit type, or the
 * login user's roles, into an operation type and forwards it to the log service, so Init must
 * precede ExecuteWeight. ExecuteWeight writes the weight as text into the UDF property named by
 * the WeightingOperationType member whose description matches that type, then logs it. The same
 * type-to-field mapping drives GetNotWeightQuery, which filters orders whose field for this type
 * is still blank. Enum names and descriptions are read by reflection once per instance and cached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.CustomsDeclaration.JALDAREN;
using SCM.WMS7.DTO.Excel;
using SCM.WMS7.DTO.Setting;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WMS7.Service.CommonService;
using Quantum.FrameWorkCore.WMSLogic;
using Quantum.FrameWorkCore.WMSLogic.CommonMethod.LocationMethod;
using Quantum.FrameWorkCore.WMSLogic.CommonMethod.LotMethod;
using Quantum.FrameWorkCore.WMSLogic.CommonMethod.OrderMethod;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class jaldarenWeightingService : SCM.WMS7.Service.Common.ApplicationService.AppServiceBase
    {
        #region private
        private CrudRepositoryBase _repo;
        private CacheShippingOrderRelatedData _relatedData;
        private string _operationType;
        private string _operationBy;
        private decimal _weight;
        #endregion
        private DTO_LOGIN_USER_INFO loginUser;
        /// <summary>
        /// Init forwards the resolved operation type here, so the UDF update and the log row use
        /// the same type.
        /// </summary>
        private jaldarenWeightingLogService _logService;

        public jaldarenWeightingService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this._relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            this._logService = unity.Resolve<jaldarenWeightingLogService>();
        }
        /// <summary>
        /// Filled lazily by TypeNames; maps each enum member name to its Description text.
        /// </summary>
        private Dictionary<string, string> _typeNames;
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="relatedData"></param>
        /// <param name="operationType">当前角色查询逻辑需要使用</param>
        /// <param name="operationBy">该属性表示当前操作人的真实工号，注意在HHT接口中需要使用</param>
        public void Init(CacheShippingOrderRelatedData relatedData, string operationType, string operationBy)
        {
            _relatedData = relatedData;
            loginUser = UserContext.GetLoginUser();
            //进来的时候需要转换操作类型
            _operationType = RoleConvertOperationType(operationType);
            _operationBy = operationBy;
            _logService.Init(relatedData, _operationType, _operationBy);
        }



        /// <summary>
        /// 获取查询没有维护重量查询条件
        /// </summary>
        /// <returns></returns>
        public SearchParameters GetNotWeightQuery()
        {
            // Throws when the operation type set in Init matches no description.
            var field = TypeConvertField();
            return new SearchParameters()
            {
                QueryModel = new QueryModel()
                {
                    Items = new List<ConditionItem>()
                    {
                        new ConditionItem()
                        {
                            // Both items share one OrGroup, so a row matches if the field equals
                            // the first item's unset value or the empty string of the second.
                            Field =field,
                            Method = QueryMethod.Equal,
                            OrGroup = field
                        },
                        new ConditionItem()
                        {
                            Field = field,
                            Method = QueryMethod.Equal,
                            Value = "",
                            OrGroup = field
                        }
                    }
                }
            };
        }

        /// <summary>
        /// 称重
        /// </summary>
        public void ExecuteWeight(decimal weight)
        {
            _weight = weight;
            // Weight throws before anything is logged if the order has no UDF record.
            Weight();
            _logService.Log(weight);
        }

        /// <summary>
        /// 更新订单UDF
        /// </summary>
        /// <param name="udfData"></param>
        public void UpdateUdf(UDFSettingDTO udfData)
        {
            // A null DTO is a no-op, checked before the UDF lookup so it never throws.
            if (udfData == null)
            {
                return;
            }
            var udf = _relatedData.GetUdf();
            if (udf == null)
            {
                throw new BusinessException("未找到订单自定义信息");
            }
            udf.Extend(udfData, "SO_");
        }


        /// <summary>
        /// 称重操作类型
        /// </summary>
        private Dictionary<string, string> TypeNames
        {
            get
            {
                // Built on first access and reused for the lifetime of this instance.
                if (_typeNames == null)
                {
                    _typeNames = GetTypeNames();
                }
                return _typeNames;
            }
        }


        /// <summary>
        /// 称重
        /// </summary>
        private void Weight()
        {
            var udf = _relatedData.GetUdf();
            if (udf == null)
            {
                throw new BusinessException("未找到订单自定义信息");
            }
            // The enum member name doubles as the UDF property name; if no such property exists
            // the weight is not stored, but ExecuteWeight still logs it.
            var prop = udf.GetType().GetProperty(TypeConvertField());
            if (prop != null)
            {
                // Stored via decimal.ToString, which keeps the scale, e.g. 12.50 becomes "12.50",
                // formatted with the current culture.
                prop.SetValue(udf,_weight.ToString());
            } 
        }

        /// <summary>
        /// 当前称重操作类型
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetTypeNames()
        {
            var type = typeof(WeightingOperationType);
            // Keys are enum member names and values are their Description texts; a member with no
            // Description makes the cast yield null and .Description throws.
            var tmpDic = type.GetEnumValues().ToListDynamic().ToDictionary(k => k.ToString(),
                v => ((DescriptionAttribute)type.GetField(v.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault()).Description);
            return tmpDic;
        }
        #region 私有方法

        /// <summary>
        /// 称重映射字段
        /// </summary>
        /// <returns></returns>
        private string TypeConvertField()
        {

            // Reverse lookup by description; if two members share a description, the first one
            // found wins.
            if (TypeNames.Any(w => w.Value == _operationType))
            {
                return TypeNames.First(f => f.Value == _operationType).Key;
            }
            throw new BusinessException("未匹配到对应的操作类型：" + _operationType);
        }

        /// <summary>
        /// 角色转操作类型
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private string RoleConvertOperationType(string type)
        {
            if (!string.IsNullOrWhiteSpace(type))
            {
                int roleConvertOperationIndex = -1;//角色转操作类型下标
                // The input is tried as an enum name, then as a zero-based index into TypeNames,
                // then as part of a description; e.g. "1" returns the second entry's description.
                if (TypeNames.ContainsKey(type))
                {
                    return TypeNames[type];
                }
                else if (int.TryParse(type, out roleConvertOperationIndex) && roleConvertOperationIndex > -1 && roleConvertOperationIndex < TypeNames.Count)
                {
                    return TypeNames.ToArray()[roleConvertOperationIndex].Value;
                }
                else if (TypeNames.Any(a => a.Value.Contains(type)))
                {
                    // Partial match: the first description that contains the input wins.
                    return TypeNames.First(f => f.Value.Contains(type)).Value;
                }
                throw new BusinessException(type + "未匹配到对应的操作类型");
            }
            else
            {
                // With no type given, the role decides: a role ID containing the first keyword
                // gives Cut, otherwise one containing the second gives Platform; the first check
                // wins if both match.
                if (loginUser.RoleIDs.Any(a => a.Contains("切割")))
                {
                    return WeightingOperationType.Cut.GetDescription();
                }
                else if (loginUser.RoleIDs.Any(a => a.Contains("月台")))
                {
                    return WeightingOperationType.Platform.GetDescription();
                }
            }
            // Reached only when no type was given and no role ID matched either keyword.
            throw new BusinessException("操作角色未匹配到对应的操作类型");
        }

        #endregion
    }
}
