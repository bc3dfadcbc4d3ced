/*
 * Restricts task queries to what the current warehouse user's licence rules allow. The constructor
 * loads the licence record. A caller then picks a rule type with one of the Init overloads,
 * optionally sets options (NoLocConvert, NoLimitTaskNum, SetCheckUserAreaAuth, SetTheyBy) and
 * calls AppendByQuery. AppendByQuery returns one or more filtered queries and records in _ruleMap
 * which rule produced each, so that GetAssignRule can find it later. Rule details come from
 * GetLisenceDataByID, and area-permission filtering reads the user's user_area rows once per
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.UserLisence
{
    /// <summary>
    /// 用户许可规则控制
    /// </summary>
    public partial class UserLisenseManager
    {
        private Quantum.Framework.IWmsWorkContext unity;

        /// <summary>
        /// This is null until Init calls BuildUserLisenseConditions. Append reads its Count, so
        /// Init must run before Append.
        /// </summary>
        private List<ConditionItem> conditions;

        private readonly ConditionItem invaildCondition;

        /// <summary>
        /// Caches the area-permission switch. Null means it has not been read yet.
        /// </summary>
        private bool? isTurnOn;

        /// <summary>
        /// Holds the result of the licence check made in the constructor.
        /// </summary>
        private bool _isLisence;

        private bool hasInvaildAuthority;

        private DTO_LOGIN_USER_INFO _loginUser;

        private WhUserLisence _whulModel;

        private WHConfigQueryDTO _whModel;

        /// <summary>
        /// The rule type code matched against DETAIL_RULES.TYPE and areazonelocdatas.TYPE. Init
        /// sets it.
        /// </summary>
        private string _lisenceType;

        private Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> _unitofWork;

        private List<user_area> _userAreaDatas;

        private bool _isAreaAuth;

        /// <summary>
        /// Keys are the query objects that AppendByQuery returned. GetAssignRule must be given that
        /// same object, not a query built further from it.
        /// </summary>
        private Dictionary<IQueryable, LisenceRuleData> _ruleMap;

        private string _thenByStr;

        /// <summary>
        /// Lists which location levels BuildItem filters on. Customer and order type filters are
        /// applied regardless of this list.
        /// </summary>
        private List<string> _checkArry;

        /// <summary>Cleared by NoLocConvert.</summary>
        private bool _isLocConvert = true;

        /// <summary>Cleared by NoLimitTaskNum.</summary>
        private bool _isLimitTaskNum = true;

        /// <summary>
        /// Made by the container: the work context, its unit of work and warehouse, and the signed-in user's
        /// licence (UserLisenceMethod.CheckUserLisence), which the checks and conditions read.
        /// </summary>
        public UserLisenseManager(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            _unitofWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
            _whModel = CommonMethod.GetWh(unity);
            // _whulModel is passed by ref and is filled with the user's licence record.
            _isLisence = UserLisenceMethod.CheckUserLisence(ref _whulModel, unity, _whModel);
        }

        /// <summary>
        /// 不进行库位转换
        /// </summary>
        public UserLisenseManager NoLocConvert()
        {
            _isLocConvert = false;
            return this;
        }

        /// <summary>
        /// 不限制任务数量
        /// </summary>
        public UserLisenseManager NoLimitTaskNum()
        {
            _isLimitTaskNum = false;
            return this;
        }

        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_loginUser == null)
                {
                    _loginUser = UserContext.GetLoginUser();
                }
                return _loginUser;
            }
        }

        /// <summary>
        /// 校验用户许可
        /// </summary>
        public void CheckUserLisence()
        {
            // Throws unless the licence is valid and has at least one detail rule of the current
            // _lisenceType, so Init must have set the type first.
            if (!_isLisence || _whulModel == null || _whulModel.DETAIL_RULES == null || !_whulModel.DETAIL_RULES.Any() || !_whulModel.DETAIL_RULES.Any(a => a.TYPE == _lisenceType))
            {
                throw new Exception(C.R("UserLisence_000005"));
            }
        }

        /// <summary>
        /// 获取最大任务数
        /// </summary>
        public int GetMaxTaskCount()
        {
            // Takes the largest MAX_TASK_COUNT among the rules of the current type. For example,
            // rules with 5 and 8 give 8. With no matching rule data the result is 0.
            int maxCount = 0;
            foreach (var rule in _whulModel.DETAIL_RULES.Where(w => w.TYPE == _lisenceType))
            {
                var ruleData = GetLisenceDataByID(rule.RULE_ID);
                if (ruleData != null && ruleData.MAX_TASK_COUNT > maxCount)
                {
                    maxCount = Convert.ToInt32(ruleData.MAX_TASK_COUNT);
                }
            }
            return maxCount;
        }

        /// <summary>
        /// 设置校验用户区域权限
        /// </summary>
        public void SetCheckUserAreaAuth()
        {
            _isAreaAuth = true;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="type"></param>
        public void Init(UserLisenseType type)
        {
            // Reset clears the per-query state so that a reused manager starts clean. The string
            // overload of Init does not call Reset.
            Reset();
            BuildUserLisenseConditions(type);
            // Enum values outside the switch leave _lisenceType at its previous value.
            ConvertLisenceType(type);
            // This overload always checks all three location levels.
            _checkArry = new List<string> { "LOC", "ZONE", "AREA" };
        }

        private void ConvertLisenceType(UserLisenseType type)
        {
            switch (type)
            {
                case UserLisenseType.拣货:
                    _lisenceType = "PK";
                    break;
                case UserLisenseType.波次拣货:
                    _lisenceType = "PK";
                    break;
                case UserLisenseType.补货:
                    _lisenceType = "REP";
                    break;
                case UserLisenseType.盘点:
                    _lisenceType = "COUNT";
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="ruleType"></param>
        /// <param name="checks"></param>
        public void Init(string ruleType, params string[] checks)
        {
            _lisenceType = ruleType;
            // The given checks replace _checkArry only if at least one of them is LOC, ZONE or
            // AREA, and then the whole list is kept as given. Otherwise _checkArry keeps its
            // earlier value.
            if (checks.Any(a => new[] { "LOC", "ZONE", "AREA" }.Contains(a)))
            {
                _checkArry = checks.ToList();
            }
        }

        /// <summary>
        /// 重置
        /// </summary>
        public void Reset()
        {
            hasInvaildAuthority = false;
            conditions = null;
            _ruleMap = null;
        }

        /// <summary>
        /// 是否开启区域权限
        /// </summary>
        public bool IsTurnOn
        {
            get
            {
                if (!isTurnOn.HasValue)
                {
                    isTurnOn = CommonMethod.IsAreaAuthSwitchOn(unity);
                }
                return isTurnOn.Value;
            }
        }

        /// <summary>
        /// 追加条件
        /// </summary>
        public void Append<T>(DefaultLambdaExpression<T> lambda)
        {
            // Skips only when both the area switch is off and the licence is invalid.
            if (!IsTurnOn && !_isLisence)
                return;
            if (conditions.Count == 0)
                return;
            if (lambda == null)
                throw new ArgumentNullException(nameof(lambda));

            foreach (var item in conditions)
            {
                lambda.Contains<string>(item.Field, item.Value as string[]);
            }
        }

        private void BuildUserLisenseConditions(UserLisenseType type)
        {
            if (conditions != null)
                return;
            conditions = new List<ConditionItem>();
        }

        /// <summary>
        /// 按许可规则拆分查询
        /// </summary>
        public List<IQueryable<T>> AppendByQuery<T>(IQueryable<T> search) where T : class
        {
            _ruleMap = new Dictionary<IQueryable, LisenceRuleData>();
            // Unlike Append, either a switched-off area setting or any licence problem returns the
            // original query unfiltered.
            if (!IsTurnOn || !_isLisence || _whulModel == null || _whulModel.DETAIL_RULES == null || !_whulModel.DETAIL_RULES.Any() || !_whulModel.DETAIL_RULES.Any(a => a.TYPE == _lisenceType))
            {
                return new List<IQueryable<T>> { search };
            }

            // The property is found by name, ignoring case, as ASSIGN_BY or DESIGNATE_BY.
            PropertyInfo assignProperty = typeof(T).GetProperties().FirstOrDefault(f => f.Name.ToUpper() == "ASSIGN_BY" || f.Name.ToUpper() == "DESIGNATE_BY");
            // In the 指派任务 load mode, only tasks assigned to the signed-in user remain.
            if (assignProperty != null && !string.IsNullOrEmpty(_whulModel.TASK_LOAD_MODE) && _whulModel.TASK_LOAD_MODE == EnumExtensions.OrdinalCode(UserLisenceTaskLoadMode.指派任务))
            {
                search = QueryableExtensions.Where(search, new QueryModel
                {
                    Items = new List<ConditionItem>
                    {
                        new ConditionItem { Field = assignProperty.Name, Method = QueryMethod.Equal, Value = LoginUser.UserID }
                    }
                }, "");
            }

            // An empty TASK_GAIN_SEQ_TYPE or "10" builds one combined query. Each rule's items
            // carry their own OrGroup label, so two rules with data get "LISENSE,1" and
            // "LISENSE,2".
            if (string.IsNullOrEmpty(_whulModel.TASK_GAIN_SEQ_TYPE) || _whulModel.TASK_GAIN_SEQ_TYPE.Equals("10"))
            {
                var query = new QueryModel();
                int groupIndex = 1;
                var rules = _whulModel.DETAIL_RULES.Where(w => w.TYPE == _lisenceType).ToList();
                foreach (var rule in rules)
                {
                    var ruleData = GetLisenceDataByID(rule.RULE_ID);
                    if (ruleData != null)
                    {
                        query.Items.AddRange(BuildItem(ruleData, string.Format("LISENSE,{0}", groupIndex)));
                        // groupIndex advances only for rules with data, so the group labels stay
                        // consecutive.
                        groupIndex++;
                    }
                }

                var result = QueryableExtensions.Where(search, query, "");
                // When area checking is on, the query is reordered by AREA_GAIN_SEQ and then by
                // any secondary sort set through SetTheyBy.
                if (_isAreaAuth)
                {
                    result = UserAreaAuthFilter(result);
                    if (!string.IsNullOrEmpty(_thenByStr))
                    {
                        result = ThenBy(result, _thenByStr);
                    }
                }
                // The single combined query is mapped to the first rule of the type.
                _ruleMap.Add(result, rules.Count > 0 ? rules.First() : null);
                return new List<IQueryable<T>> { result };
            }

            // "20" builds a separate query for each rule, each with its own task limit.
            if (_whulModel.TASK_GAIN_SEQ_TYPE.Equals("20"))
            {
                var results = new List<IQueryable<T>>();
                int groupIndex = 1;
                foreach (var rule in _whulModel.DETAIL_RULES.Where(w => w.TYPE == _lisenceType))
                {
                    var query = new QueryModel();
                    var ruleData = GetLisenceDataByID(rule.RULE_ID);
                    if (ruleData == null)
                        continue;

                    query.Items.AddRange(BuildItem(ruleData, string.Format("LISENSE,{0}", groupIndex)));
                    groupIndex++;

                    int taskCount = 0;
                    // The task count is DEFAULT_TASK_COUNT if it is positive, otherwise
                    // MAX_TASK_COUNT, otherwise 1. For example, default 0 and max 4 gives 4, and 0
                    // and 0 gives 1.
                    if (ruleData.DEFAULT_TASK_COUNT > 0)
                        taskCount = Convert.ToInt32(ruleData.DEFAULT_TASK_COUNT);
                    else
                        taskCount = Convert.ToInt32(ruleData.MAX_TASK_COUNT);
                    if (taskCount == 0)
                        taskCount = 1;

                    var result = QueryableExtensions.Where(search, query, "");
                    if (_isAreaAuth)
                    {
                        result = UserAreaAuthFilter(result);
                        if (!string.IsNullOrEmpty(_thenByStr))
                        {
                            result = ThenBy(result, _thenByStr);
                        }
                    }
                    if (_isLimitTaskNum)
                    {
                        // Take runs after the ordering, so the limit keeps the first tasks in area
                        // sequence order when area checking is on.
                        result = result.Take(taskCount);
                    }
                    results.Add(result);
                    _ruleMap.Add(results.Last(), ruleData);
                }
                return results;
            }

            // Any other TASK_GAIN_SEQ_TYPE value returns null instead of a list.
            return null;
        }

        private List<ConditionItem> BuildItem(LisenceAreaZoneLocData ruleData, string orGroup)
        {
            var items = new List<ConditionItem>();
            // A field is added only when its ID list is non-empty. A rule whose lists are all
            // empty adds no conditions at all.
            if (_checkArry.Contains("AREA") && ruleData.AREA_IDS != null && ruleData.AREA_IDS.Any())
            {
                items.Add(new ConditionItem { Field = "AREA_ID", Method = QueryMethod.StdIn, Value = ruleData.AREA_IDS, OrGroup = orGroup });
            }
            if (_checkArry.Contains("ZONE") && ruleData.ZONE_IDS != null && ruleData.ZONE_IDS.Any())
            {
                items.Add(new ConditionItem { Field = "ZONE_ID", Method = QueryMethod.StdIn, Value = ruleData.ZONE_IDS, OrGroup = orGroup });
            }
            if (_checkArry.Contains("LOC") && ruleData.LOC_IDS != null && ruleData.LOC_IDS.Any())
            {
                items.Add(new ConditionItem { Field = "LOC", Method = QueryMethod.StdIn, Value = ruleData.LOC_IDS, OrGroup = orGroup });
            }
            if (ruleData.CUSTOMER_TYPES != null && ruleData.CUSTOMER_TYPES.Any())
            {
                items.Add(new ConditionItem { Field = "CUSTOMER_TYPE_PSC", Method = QueryMethod.StdIn, Value = ruleData.CUSTOMER_TYPES, OrGroup = orGroup });
            }
            if (ruleData.ORDER_TYPES != null && ruleData.ORDER_TYPES.Any())
            {
                items.Add(new ConditionItem { Field = "ORDER_TYPE_SC", Method = QueryMethod.StdIn, Value = ruleData.ORDER_TYPES, OrGroup = orGroup });
            }
            return items;
        }

        /// <summary>
        /// Looks up the rule data by the current type and rule ID. If it is not found, OutReturn is
        /// asked to fill the list and the lookup is repeated. When the licence has no
        /// areazonelocdatas, a new local list is used.
        /// </summary>
        private LisenceAreaZoneLocData GetLisenceDataByID(string ruleId)
        {
            var datas = _whulModel.areazonelocdatas;
            var zoneIds = new List<string>();
            var areaIds = new List<string>();
            var locIds = new List<string>();
            var customerTypes = new List<string>();
            var orderTypes = new List<string>();
            LisenceAreaZoneLocData ruleData = null;
            if (datas == null)
            {
                datas = new List<LisenceAreaZoneLocData>();
            }
            else
            {
                ruleData = datas.FirstOrDefault(f => f.TYPE == _lisenceType && f.RULE_ID == ruleId);
            }

            if (ruleData == null)
            {
                // _isLocConvert is passed through here, which is the only place NoLocConvert takes
                // effect.
                UserLisenceMethod.OutReturn(_unitofWork, _lisenceType, ruleId, areaIds, locIds, zoneIds, datas, _whulModel, _whModel, customerTypes, orderTypes, _isLocConvert);
                ruleData = datas.FirstOrDefault(f => f.TYPE == _lisenceType && f.RULE_ID == ruleId);
            }
            return ruleData;
        }

        /// <summary>
        /// 按用户区域权限过滤
        /// </summary>
        public IQueryable<T> UserAreaAuthFilter<T>(IQueryable<T> search) where T : class
        {
            var query = new QueryModel();
            string userId = UserContext.GetLoginUser().UserID;
            var areaIds = UserAreaDatas.Select(s => s.AREA_ID).Distinct().ToList();
            // A user with no user_area rows gets an empty result rather than an unfiltered one.
            if (areaIds == null || !areaIds.Any())
            {
                return search.Where(w => false);
            }
            query.Items.Add(new ConditionItem("AREA_AUTH_USER_ID", QueryMethod.Equal, userId));
            query.Items.Add(new ConditionItem("AREA_ID", QueryMethod.StdIn, areaIds));
            // The ordering applied here is what ThenBy builds on, because ThenBy casts its input
            // to IOrderedQueryable.
            return global::Quantum.FrameWorkCore.EFEx.DynamicOrderingExtensions.OrderBy(QueryableExtensions.Where(search, query, ""), "AREA_GAIN_SEQ ASC");
        }

        /// <summary>
        /// 设置次级排序
        /// </summary>
        public void SetTheyBy(string thenByStr)
        {
            _thenByStr = thenByStr;
        }

        /// <summary>
        /// 次级排序
        /// </summary>
        public IQueryable<T> ThenBy<T>(IQueryable<T> search, string byStr) where T : class
        {
            // Meant to follow an OrderBy. AppendByQuery calls it only after UserAreaAuthFilter.
            return global::System.Linq.Dynamic.Core.DynamicQueryableExtensions.ThenBy(search as IOrderedQueryable<T>, byStr);
        }

        private List<user_area> UserAreaDatas
        {
            get
            {
                // The rows are read once per instance without tracking, and later calls reuse
                // them.
                if (_userAreaDatas == null)
                {
                    string userId = UserContext.GetLoginUser().UserID;
                    _userAreaDatas = _unitofWork.DataContext.user_area.AsNoTracking().Where(w => w.USER_ID == userId).ToList();
                }
                return _userAreaDatas;
            }
        }

        /// <summary>
        /// 获取查询对应的许可规则
        /// </summary>
        public LisenceRuleData GetAssignRule(IQueryable item)
        {
            // _ruleMap is set by AppendByQuery and cleared by Reset, so this is only usable after
            // AppendByQuery. It returns null for a query that the most recent call did not return.
            if (_ruleMap.ContainsKey(item))
            {
                return _ruleMap[item];
            }
            return null;
        }

        /// <summary>
        /// 设置选项
        /// </summary>
        public UserLisenseManager SetOptions(UserLisenseOption userLisenseOption)
        {
            if (userLisenseOption == null)
                return this;
            // Only an explicit false turns the task limit off. Null or true leaves the current
            // setting unchanged.
            if (userLisenseOption.IsLimitTaskNum.HasValue && !userLisenseOption.IsLimitTaskNum.Value)
            {
                NoLimitTaskNum();
            }
            return this;
        }
    }
}
