/*
 * Reads and writes user authorisations that link users to task-assign rules, as header rows
 * (user_lisense) and detail rows (user_lisense_detail). Query methods load detail rows in one
 * pass, then fill them in memory from the rule tables; a rule detail match takes priority over a
 * rule set match. The writer makes sure each user has a header and detail rows for the given rule
 * and line, then notifies, commits once and refreshes the licence cache. Instance state is shared
 * between calls: SetUserIds narrows later detail lookups to the chosen users, and SetOptions or
 * SetTaskRelatedData store task settings for later assignment work.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using MySqlConnector;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.base_data;
using SCM.WMS7.Model.Utility;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Spider;
using SCM.WMS7.DTO.Other;
using System.Linq.Expressions;
using System.Net.Http;
using Newtonsoft.Json;
using SCM.TMS7.Service.IService;
using SCM.TMS7.DTO.Query;
using SCM.WMS7.DTO.Scan;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Model.Common;
using Quantum.Framework.Infrastructure.Log;
using SCM.WMS7.Common.Extension;
using SCM.WMS7.DTO.Sorting;
using System;
using System.Data;
using SCM.WMS7.Model.Extensions;
using Dapper;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.WorkBillTaskPerformance;

namespace SCM.WMS7.Service.TaskPerformance
{
    public partial class UserLisenseService : BaseService, SCM.WMS7.Service.IService.IUserLisenseService
    {
        #region 构造函数、注入及常量
        private BaseDataServiceEx _baseDataEx;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private CrudRepositoryBase _crud;
        private IWmsWorkContext _unity;
        private UdfMethod _udfmethod;
        private string taskAssignRuleId;
        private IService.ITaskAssignRuleService taskAssignRuleService;
        private string taskOrderType;
        private SearchParameters taskSearch;
        private AssignTaskByUserLisenseOptions taskOptions;
        private DTOQueryUserInfo userInfo;
        private UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;

        // 存储用户的筛选（工种、货类）
        private List<user_lisense_detail> lisenseDetails = new List<user_lisense_detail> { };

        #region 任务分配规则汇总以后下发
        /// <summary>
        /// 用于存储自动分配用到的规则（汇总以后最终用的哪个规则）
        /// </summary>
        private LisenceRuleData autoAssignUsedRule;
        /// <summary>
        /// 存储是已经生成的发运口ID，用于控制波次建议
        /// </summary>
        private List<string> generatedLocConvergeIds = new List<string>();
        /// <summary>
        /// 用于（指定用户分配）
        /// </summary>
        private List<string> userIds = null;

        /// <summary>
        /// 忽略发运口约束
        /// </summary>
        private bool isIgnoreLocConvergeConstraint = false;
        #endregion 任务分配规则汇总以后下发
        /// <summary>
        /// 是否包含所有反库任务，用于大主管绩效报表的“反库任务业绩统计”，true-包含所有库的任务，false-包含当前职能的任务
        /// </summary>
        public bool IsIncludeAllWarehouseTask { get; set; } = false;
        /// <summary>
        /// 用户区域授权的区域
        /// </summary>
        public List<string> UserAreaAuthorizationAreas { get; private set; } = new List<string>();

        public UserLisenseService(BaseDataServiceEx baseDataEx, UnitOfWork<scmwmsContext> unitOfWork, CrudRepositoryBase _crud, IWmsWorkContext unity, UdfMethod udfmethod)
        {
            _baseDataEx = baseDataEx;
            _unitofWork = unitOfWork;
            this._crud = _crud;
            _unity = unity;
            _udfmethod = udfmethod;
            // Resolved once at construction; UserLisenseSetAuthorization commits through this
            // wrapper, while notification goes through _unitofWork.
            _unitofWorkWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        /// <summary>
        /// Fills the model in two steps, first through CommonMethod with the work context and then
        /// through the base service, so the base step runs on the values the first step set.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, _unity, false, true);
            base.AutoFillModelData(oraModel);
        }
        #endregion

        #region 用户任务方法




        #region 自动分配任务时同时根据每个作业人员的业绩计算的结果下发任务 +void SetUserIds(List<string> userIds)
        /// <summary>
        /// 用于指定哪些用户可以分配任务
        /// </summary>
        /// <param name="userIds"></param>
        public void SetUserIds(List<string> userIds) { this.userIds = userIds; }
        #endregion 自动分配任务时同时根据每个作业人员的业绩计算的结果下发任务 -void SetUserIds(List<string> userIds)


        #region 提供任务自动分配相关方法

        #region 设置任务相关的数据+ void SetOptions(AssignTaskByUserLisenseOptions taskOptions)

        /// <summary>
        /// Only taskOptions is passed on, so calling this also resets taskOrderType and taskSearch
        /// to null.
        /// </summary>
        public void SetOptions(AssignTaskByUserLisenseOptions taskOptions)
        {
            SetTaskRelatedData(taskOptions: taskOptions);
        }

        /// <summary>
        /// Every call overwrites all three fields, and any argument left out becomes null rather
        /// than keeping its earlier value.
        /// </summary>
        public void SetTaskRelatedData(string taskOrderType = null
            , SearchParameters taskSearch = null
            , AssignTaskByUserLisenseOptions taskOptions = null
            )
        {
            this.taskOrderType = taskOrderType;
            this.taskSearch = taskSearch;
            this.taskOptions = taskOptions;
        }
        #endregion 设置任务相关的数据- void SetOptions(AssignTaskByUserLisenseOptions taskOptions)

        #endregion 提供任务自动分配相关方法

        #endregion 用户任务方法

        /// <summary>
        /// 根据条件搜索授权用户列表
        /// </summary>
        /// <param name="searchParameters">查询参数</param>
        /// <returns>列表</returns>
        public List<UserLisenseQueryDTO> GetUserLisenseQueryByParam(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<user_lisense, UserLisenseQueryDTO>(searchParameters);
        }

        /// <summary>
        /// 根据条件搜索用户授权明细列表
        /// </summary>
        /// <param name="searchParameters">查询参数</param>
        /// <returns>列表</returns>
        public List<UserLisenseDetailQueryDTO> GetUserLisenseDetailQueryByParam(SearchParameters searchParameters)
        {
            // The sort fields are read before SortField is cleared, so the database query runs
            // unsorted. The sort is applied in memory at the end, after the rows have been filled
            // from the rule tables.
            var sortList = CommonMethod.SplitSortField(searchParameters.PageInfo);

            searchParameters.PageInfo.SortField = string.Empty;
            var userLisenseDetails = _baseDataEx.GetQueryModeList<user_lisense_detail, UserLisenseDetailQueryDTO>(searchParameters);

            // 任务规则名称和任务分派规则不是进入重复查询，而是查询出来后下面再去取值
            var taskIds = userLisenseDetails.Select(a => a.TASK_ASSIGN_RULE_ID).Distinct().ToList();
            // Each rule table is read once for all distinct rule ids instead of once per row. The
            // in-memory matching below then picks the first row found for each id.
            var taskAssignRuleDetails = _crud.GetByQuery<task_assign_rule_detail>(c => taskIds.Contains(c.TASK_ASSIGN_RULE_ID));
            var taskAssignRuleSetDetails = _crud.GetByQuery<task_assign_rule_set_detail>(c => taskIds.Distinct().Contains(c.TASK_ASSIGN_RULE_ID));
            var taskAssignRuleSet = _crud.GetByQuery<task_assign_rule_set>(c => taskIds.Contains(c.TASK_ASSIGN_RULE_ID));
            foreach (var item in userLisenseDetails)
            {
                // A rule detail match is mapped onto the row, and continue skips the rule set
                // lookup. A row with neither match keeps the values it came back with.
                var taskAssignRuleDetail = taskAssignRuleDetails.FirstOrDefault(c => c.TASK_ASSIGN_RULE_ID == item.TASK_ASSIGN_RULE_ID);
                if (taskAssignRuleDetail != null)
                {
                    WmsAutoMapper.Mapper.Map(taskAssignRuleDetail, item);
                    continue;
                }
                var taskAssignRuleSetDetail = taskAssignRuleSetDetails.FirstOrDefault(c => c.TASK_ASSIGN_RULE_ID == item.TASK_ASSIGN_RULE_ID);
                var taskAssignRuleSetDetailModel = taskAssignRuleSet.FirstOrDefault(c => c.TASK_ASSIGN_RULE_ID == item.TASK_ASSIGN_RULE_ID);
                if (taskAssignRuleSetDetail != null)
                {
                    // The GUID is saved first and restored after mapping, so the row keeps its own
                    // detail GUID whatever the rule set detail copies over it.
                    var guid = item.GUID;
                    WmsAutoMapper.Mapper.Map(taskAssignRuleSetDetail, item);
                    // TASK_ASSIGN_TYPE comes from the rule set header, not from the set detail. It
                    // becomes null when no header has this rule id.
                    item.TASK_ASSIGN_TYPE = taskAssignRuleSetDetailModel?.TASK_ASSIGN_TYPE;
                    item.GUID = guid;
                }
            }

            // The in-memory sort here uses the sort list taken before the query, so it can order
            // by fields filled in from the rule tables.
            return CommonMethod.OrderByType(userLisenseDetails, sortList);
        }

        /// <summary>
        /// 根据条件搜索用户授权明细列表
        /// </summary>
        /// <param name="searchParameters">查询参数</param>
        /// <returns>列表</returns>
        private List<UserLisenseDetailQueryDTO> GetUserLisenseDetails(SearchParameters searchParameters)
        {
            // 先查询规则表信息
            var taskAssignRuleDetails = _crud.GetByPage<task_assign_rule_detail>(searchParameters).ToList();

            // When the page has no rule rows, this array is empty and GetUserLisenses returns an
            // empty list without a query.
            var ruleId = taskAssignRuleDetails.Select(n => n.TASK_ASSIGN_RULE_ID).ToArray();
            // 根据规则表找对应的人，查出用户授权表对应数据
            var userLisenses = GetUserLisenses(ruleId);

            // 通过规则id找到以上查出来的用户授权表在规则表的数据
            foreach (var item in userLisenses)
            {
                // Only rows whose rule id is on this page get rule data mapped in, and the first
                // rule row found for each id wins.
                var taskAssignRuleDetail = taskAssignRuleDetails.FirstOrDefault(c => c.TASK_ASSIGN_RULE_ID == item.TASK_ASSIGN_RULE_ID);
                if (taskAssignRuleDetail != null)
                    WmsAutoMapper.Mapper.Map(taskAssignRuleDetail, item);
            }

            return userLisenses;
        }

        /// <summary>
        /// 查找授权用户明细列表
        /// </summary>
        /// <param name="ruleId">规则数组</param>
        /// <returns>授权用户明细列表</returns>
        private List<UserLisenseDetailQueryDTO> GetUserLisenses(string[] ruleId)
        {
            // An empty id list gives back an empty list at once, so Contains never runs against an
            // empty array.
            if (ruleId.Length == 0)
                return new List<UserLisenseDetailQueryDTO>();
            var query = _crud.GetQueryableByQuery<user_lisense_detail>(n => ruleId.Contains(n.TASK_ASSIGN_RULE_ID));
            // The user filter set through SetUserIds applies only when it holds at least one id. A
            // null or empty list leaves all users in.
            if (userIds != null && userIds.Count() > 0)
                query = query.Where(n => userIds.Contains(n.USER_ID));

            var result = WmsAutoMapper.Mapper.Map<List<user_lisense_detail>, List<UserLisenseDetailQueryDTO>>(query.ToList());

            return result;
        }

        /// <summary>
        /// 设置用户授权
        /// </summary>
        /// <param name="saveList">保存列表</param>
        /// <param name="ruleid">规则id</param>
        public bool UserLisenseSetAuthorization(List<UserLisenseQueryDTO> saveList, string ruleid, decimal lineid = 0)
        {
            // Collects the header model of each user in saveList, in order, for the change
            // notification after the loop.
            var userLisense = new List<user_lisense>();
            //根据传的列表循环添加修改
            foreach (var item in saveList)
            {
                // Each user is checked before any of its rows are read or written.
                VerifyUser(item.USER_ID);
                // user_lisense
                var model = _crud.GetByID<user_lisense>(item.USER_ID);
                if (model == null)
                {
                    model = new user_lisense();
                    WmsAutoMapper.Mapper.Map(item, model);
                    // A new header starts active. An existing header is not remapped from the item
                    // and only gets AutoFillModelData.
                    model.IS_ACTIVE = "Y";
                    this.AutoFillModelData(model);
                    _crud.Insert(model);
                }
                else
                {
                    this.AutoFillModelData(model);
                }

                // user_lisense_detail
                var userLisenseDetails = GetUserLisenses(ruleid, new List<string> { item.USER_ID }, lineid);
                // The field is rebuilt for each user, so after the loop it holds only the detail
                // rows of the last user in saveList.
                lisenseDetails = new List<user_lisense_detail>();
                if (!userLisenseDetails.Any())
                {
                    var modelDetail = new user_lisense_detail();
                    WmsAutoMapper.Mapper.Map(item, modelDetail);
                    modelDetail.TASK_ASSIGN_RULE_ID = ruleid;
                    modelDetail.TASK_ASSIGN_RULE_LINE_ID = lineid;
                    modelDetail.GUID = Guid.NewGuid().ToString("N");
                    // When the item carries its own detail list, the sequence is taken from its
                    // entry for this rule. With no matching entry, TASK_ASSIGN_SEQUENCE stays
                    // null.
                    if (!StringHelper.IsEmpty(item.userlisensedetail))
                    {
                        modelDetail.TASK_ASSIGN_SEQUENCE = item.userlisensedetail.Find(a => a.TASK_ASSIGN_RULE_ID == ruleid)?.TASK_ASSIGN_SEQUENCE;
                    }
                    lisenseDetails.Add(modelDetail);
                    this.AutoFillModelData(modelDetail);
                    _crud.Insert(modelDetail);
                }
                else
                {
                    foreach (var itemDetail in userLisenseDetails)
                    {
                        var modelDetail = new user_lisense_detail();
                        // A nonzero lineid narrows the match to that rule line. With lineid 0, the
                        // first stored row for the user and rule is taken, whatever its line.
                        if (lineid != 0)
                            modelDetail = _crud.GetByQuery<user_lisense_detail>(c => c.USER_ID == item.USER_ID && c.TASK_ASSIGN_RULE_ID == itemDetail.TASK_ASSIGN_RULE_ID && c.TASK_ASSIGN_RULE_LINE_ID == lineid).FirstOrDefault();
                        else
                            modelDetail = _crud.GetByQuery<user_lisense_detail>(c => c.USER_ID == item.USER_ID && c.TASK_ASSIGN_RULE_ID == itemDetail.TASK_ASSIGN_RULE_ID).FirstOrDefault();

                        // 如果返回为null，则新增，否则修改
                        if (modelDetail == null)
                        {
                            modelDetail = new user_lisense_detail();
                            WmsAutoMapper.Mapper.Map(itemDetail, modelDetail);
                            this.AutoFillModelData(modelDetail);
                            _crud.Insert(modelDetail);
                        }
                        else
                        {
                            WmsAutoMapper.Mapper.Map(itemDetail, modelDetail);
                            this.AutoFillModelData(modelDetail);
                        }
                        lisenseDetails.Add(modelDetail);
                    }
                }

                userLisense.Add(model);
            }

            // 发送授权已更改消息
            _unitofWork.Notify(_unity, new List<object>(userLisense));
            // Commit is called once, after every user in saveList has been processed.
            _unitofWorkWrap.Commit();

            // 为了 PC 和 RF 切换获取授权时获得最新的数据，此处主要处理的是分配过任务的授权信息
            _unity.Resolve<CacheManagerEx>().SetUserLisense();

            // The method has no false path; it returns true whenever it reaches this line.
            return true;
        }
    }
}
