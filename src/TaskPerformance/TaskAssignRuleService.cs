/*
 * Maintains task assignment rules, each a header, one detail line and location filters, for query,
 * edit, save, delete, import and export, and, once set up with a rule, hands pick and stock-up
 * tasks to a user by marking their rows assigned or designated. The assignment path runs Init,
 * then optionally SetUserId, SetOptions or SetStockupsTask, then AssignTask. AssignTask checks the
 * rule and builds a cached condition list from the detail line. It then loads matching tasks from
 * the two views, groups them into units and takes as many units as the rule's limit leaves after
 * the units the user already holds. It marks those rows and commits once. Header, detail, filters,
 * built query and mode are cached on the instance between calls, so Init must come before any
 * assignment call on it.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.RegularExpressions;

using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.PerfMonitor;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.VModel;
using Quantum.FrameWorkCore.WebUI;

using Quantum.Framework;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;

using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Enum;
using System.Linq.Expressions;
using WmsAutoMapper;
using RuleSetValue = Quantum.FrameWorkCore.WebUI.RuleSetValue;

namespace SCM.WMS7.Service.TaskPerformance
{
    public partial class TaskAssignRuleService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, ITaskAssignRuleService
    {
        /// <summary>
        /// 单据查询服务类
        /// </summary>
        private BaseDataServiceEx _baseDataEx;

        /// <summary>
        /// 工作单元
        /// </summary>
        UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        /// 通用仓储方法
        /// </summary>
        CrudRepositoryBase _crud;

        /// <summary>
        /// 系统上下文参数
        /// </summary>
        IWmsWorkContext _unity;

        /// <summary>
        /// 自定义方法类
        /// </summary>
        Common.UdfMethod _udfmethod;

        /// <summary>
        /// Header loaded by Init(string). It stays null after Init(task_assign_rule_detail) or for
        /// an unknown id, and the checks and error messages read its id.
        /// </summary>
        private task_assign_rule rule;

        /// <summary>
        /// Set directly by Init(detail) or loaded lazily by RuleDetail. IsAssignAll, Mode and
        /// GetGroupFiled read this field rather than the property, so it has to be loaded before
        /// they run.
        /// </summary>
        private task_assign_rule_detail ruleDetail;

        /// <summary>
        /// Null means not loaded yet; the LocFilters getter fills it on first read.
        /// </summary>
        private List<task_assign_rule_filter> ruleLocFilters;

        /// <summary>
        /// Set by both Init overloads; used to load the filters and to report a missing header.
        /// </summary>
        private string taskAssignRuleId;

        /// <summary>
        /// Condition list built once from the detail line by BuildConditions; Reset sets it back to
        /// null so the next search rebuilds it.
        /// </summary>
        Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel query;

        /// <summary>
        /// Explicit assignee from SetUserId; Reset clears it, so SetUserId has to be called after
        /// Init.
        /// </summary>
        private string userId;

        /// <summary>
        /// Per-user count that GetAlreadyTaskCount adds to its stock-up group count; it exists only
        /// while IsIncludeAllWarehouseTask is true.
        /// </summary>
        private Dictionary<string, int> aleadyTaskCountMap;

        /// <summary>
        /// 任务分配模式
        /// </summary>
        public TaskAssignMode? mode = null;

        /// <summary>
        /// 出库单作业时的任务信息，用于稍后的拣货单先于拆分单分配
        /// </summary>
        private List<v_shipping_stockup_assign_task> assignStockupTasks;

        /// <summary>
        /// Assignee of every assignment and of the authorised-area lookup: the id given to
        /// SetUserId, or the logged-in user's id when none was given or it is empty.
        /// </summary>
        public string UserId
        {

            get
            {
                if (string.IsNullOrEmpty(userId))
                {
                    return LoginUser.UserID;
                }
                return userId;
            }
        }

        /// <summary>
        /// 当前登录用户
        /// </summary>
        public DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                return UserContext.GetLoginUser();
            }
            set
            {
                UserContext.SetLogicalLoginUser(value);
            }
        }


        /// <summary>
        /// Loads the first detail row of the header from Init(string), so it needs rule to be set
        /// while the field is null; the row is kept until Reset.
        /// </summary>
        public task_assign_rule_detail RuleDetail
        {
            get
            {
                if (ruleDetail == null)
                {
                    ruleDetail = _crud.Get<task_assign_rule_detail>(n => n.TASK_ASSIGN_RULE_ID == rule.TASK_ASSIGN_RULE_ID, false);
                }
                return ruleDetail;
            }
        }

        /// <summary>
        /// Location filter rows of the rule (of either Init), loaded once and cached until Reset; an empty list
        /// means RuleFilter adds no condition.
        /// </summary>
        public List<task_assign_rule_filter> LocFilters
        {
            get
            {
                if (ruleLocFilters == null)
                {
                    ruleLocFilters = _crud.GetByQuery<task_assign_rule_filter>(n => n.TASK_ASSIGN_RULE_ID == taskAssignRuleId);
                }
                return ruleLocFilters;
            }
        }

        /// <summary>
        /// True only when the detail's TASK_ASSIGN_MODE converts to AssignAll; the limit is then
        /// ignored and every free group is taken. It reads the cached field, not RuleDetail.
        /// </summary>
        public bool IsAssignAll
        {
            get
            {
                var mode = ruleDetail.TASK_ASSIGN_MODE.ToEnum<TaskAssignMode>();
                return mode != null && mode.Value == TaskAssignMode.AssignAll;
            }
        }

        /// <summary>
        /// The default options are set here so InitByOption and IsIncludeAuthUserArea have a
        /// fallback before SetOptions is ever called.
        /// </summary>
        public TaskAssignRuleService(BaseDataServiceEx baseDataEx, UnitOfWork<scmwmsContext> unitOfWork, CrudRepositoryBase _crud, Quantum.Framework.IWmsWorkContext unity, Common.UdfMethod udfmethod)
        {
            this._baseDataEx = baseDataEx;
            this._unitofWork = unitOfWork;
            this._crud = _crud;
            _unity = unity;
            _udfmethod = udfmethod;
            SetDefaultOption();
        }

        /// <summary>
        /// 自动补充Model中的字段内容
        /// 比如创建时间、创建人、修改时间、修改人、物流中心
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="oraModel"></param>
        public void AutoFillModelData<T>(T oraModel)
        {
            // The shared CommonMethod fill runs first, then the base service fill, on the same
            // model.
            CommonMethod.AutoFillModelData(oraModel, _unity, false, true);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 根据查询参数 获取任务分配规则查询信息
        /// </summary>        
        /// <param name="searchParameters">查询条件</param>
        /// <returns>List<TaskAssignRuleQueryDTO></returns>
        public List<TaskAssignRuleQueryDTO> GetTaskAssignRuleQueryByParam(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<task_assign_rule, TaskAssignRuleQueryDTO>(searchParameters);
        }


        /// <summary>
        /// 根据查询参数 获取任务分配规则明细查询信息
        /// </summary>        
        /// <param name="searchParameters">查询条件</param>
        /// <returns>List<TaskAssignRuleDetailQueryDTO></returns>
        public List<TaskAssignRuleDetailQueryDTO> GetTaskAssignRuleDetailQueryByParam(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<task_assign_rule_detail, TaskAssignRuleDetailQueryDTO>(searchParameters);
        }

        /// <summary>
        /// 根据ID 获取任务分配规则编辑信息
        /// </summary>
        /// <param name="taskAssignRuleID">任务分配规则ID</param>
        /// <returns>TaskAssignRuleEditDTO</returns>
        public TaskAssignRuleEditDTO GetTaskAssignRuleEdit(string taskAssignRuleID)
        {
            // The first detail row is mapped onto the header DTO, so one DTO carries header and
            // detail fields together, the shape SaveTaskAssignRule reads back.
            var dto = _baseDataEx.GetEditModel<task_assign_rule, TaskAssignRuleEditDTO>(taskAssignRuleID);
            var ruleDetail = _crud.GetByQuery<task_assign_rule_detail>(c => c.TASK_ASSIGN_RULE_ID == taskAssignRuleID).FirstOrDefault();
            Mapper.Map(ruleDetail, dto);
            var ruleFilters = _crud.GetByQuery<task_assign_rule_filter>(c => c.TASK_ASSIGN_RULE_ID == taskAssignRuleID);

            // Filters are added only when rows exist; with none, the DTO keeps the filter list the
            // edit-model mapping gave it.
            if (ruleFilters != null && ruleFilters.Count > 0)
            {
                List<TaskAssignRuleFilterEditDTO> ltDto = new List<TaskAssignRuleFilterEditDTO>();

                Mapper.Map(ruleFilters, ltDto);
                dto.task_assign_rule_filter.AddRange(ltDto);
            }

            return dto;
        }

        /// <summary>
        /// 获取导出的数据
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<TaskAssignRuleEditDTO> GetTaskAssignRuleExportDatas(SearchParameters searchParameters)
        {
            // Details for all returned rules are loaded in one query and then matched by id, so a
            // rule without a detail row is exported with its header fields only.
            var datas = this._baseDataEx.GetQueryModeList<task_assign_rule, TaskAssignRuleEditDTO>(searchParameters);
            if (datas != null && datas.Any())
            {
                //处理查询数据
                var ruleids = datas.Select(s => s.TASK_ASSIGN_RULE_ID).ToList();
                var ruledetails = _crud.GetByQuery<task_assign_rule_detail>(q => ruleids.Contains(q.TASK_ASSIGN_RULE_ID));

                foreach (var item in datas)
                {
                    var advanceItem = ruledetails.FirstOrDefault(f => f.TASK_ASSIGN_RULE_ID == item.TASK_ASSIGN_RULE_ID);
                    if (advanceItem != null)
                    {
                        Mapper.Map(advanceItem, item);
                    }
                }
            }
            return datas;
        }


        /// <summary>
        /// 保存任务分配规则: the edit DTO holds the header, its (single) detail line and the location
        /// filters, as GetTaskAssignRuleEdit builds it. Header and detail are inserted or updated,
        /// the filters are replaced; one commit.
        /// </summary>
        public bool SaveTaskAssignRule(TaskAssignRuleEditDTO taskAssignRuleEdit)
        {
            var ruleId = taskAssignRuleEdit.TASK_ASSIGN_RULE_ID;
            if (string.IsNullOrEmpty(ruleId))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("TASK_ASSIGN_RULE_ID")));
            }
            // An unknown id inserts a header built from the DTO; a known one is overwritten in
            // place from the DTO and refilled, so its audit fields are refreshed.
            var ruleModel = _crud.GetByID<task_assign_rule>(ruleId);
            if (ruleModel == null)
            {
                ruleModel = Mapper.Map<TaskAssignRuleEditDTO, task_assign_rule>(taskAssignRuleEdit);
                AutoFillModelData(ruleModel);
                _crud.Insert(ruleModel);
            }
            else
            {
                Mapper.Map(taskAssignRuleEdit, ruleModel);
                AutoFillModelData(ruleModel);
            }

            // Only the first detail row of the rule is read or written, and a new one always gets
            // LINE_ID 1.
            var detailModel = _crud.GetByQuery<task_assign_rule_detail>(c => c.TASK_ASSIGN_RULE_ID == ruleId).FirstOrDefault();
            if (detailModel == null)
            {
                detailModel = Mapper.Map<TaskAssignRuleEditDTO, task_assign_rule_detail>(taskAssignRuleEdit);
                detailModel.TASK_ASSIGN_RULE_ID = ruleId;
                detailModel.LINE_ID = 1;
                AutoFillModelData(detailModel);
                _crud.Insert(detailModel);
            }
            else
            {
                // LINE_ID is kept across the mapping, so a line number carried in the DTO cannot
                // move the existing row to another key.
                var lineId = detailModel.LINE_ID;
                Mapper.Map(taskAssignRuleEdit, detailModel);
                detailModel.LINE_ID = lineId;
                AutoFillModelData(detailModel);
            }

            // Filters are replaced wholesale: old rows are deleted and every DTO filter is
            // inserted again, so a filter dropped from the DTO disappears and a null list removes
            // them all.
            _crud.Delete<task_assign_rule_filter>(c => c.TASK_ASSIGN_RULE_ID == ruleId);
            decimal filterLineId = 0;
            foreach (var filterDto in taskAssignRuleEdit.task_assign_rule_filter ?? new List<TaskAssignRuleFilterEditDTO>())
            {
                var filter = Mapper.Map<TaskAssignRuleFilterEditDTO, task_assign_rule_filter>(filterDto);
                filter.TASK_ASSIGN_RULE_ID = ruleId;
                // Line numbers restart at 1 in DTO order: three filters get LINE_ID 1, 2 and 3,
                // whatever ids they carried.
                filter.LINE_ID = ++filterLineId;
                AutoFillModelData(filter);
                _crud.Insert(filter);
            }
            // Header, detail and filter changes go out in this single commit; the method either
            // returns true or throws.
            _unitofWork.Commit();
            return true;
        }

        /// <summary>
        /// 删除任务分配规则 with its detail lines and filters; each rule is committed on its own and
        /// a failure is reported for that id only.
        /// </summary>
        public List<SyncResult> DeleteTaskAssignRule(List<string> ids)
        {
            // One result per id, in the order given.
            var result = new List<SyncResult>();
            foreach (var id in ids)
            {
                try
                {
                    var ruleModel = _crud.GetByID<task_assign_rule>(id);
                    if (ruleModel == null)
                    {
                        throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("TASK_ASSIGN_RULE_ID"), id));
                    }
                    // Filters, then detail lines, then the header are deleted, all in the commit
                    // below.
                    _crud.Delete<task_assign_rule_filter>(c => c.TASK_ASSIGN_RULE_ID == id);
                    _crud.Delete<task_assign_rule_detail>(c => c.TASK_ASSIGN_RULE_ID == id);
                    _crud.Delete(ruleModel);
                    _unitofWork.Commit();
                    result.Add(new SyncResult { IS_OK = "Y", DATA_ID = id });
                }
                catch (Exception ex)
                {
                    // Reset discards the failed id's pending deletes so they are not carried into
                    // the next id's commit.
                    _unitofWork.Reset();
                    result.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message, DATA_ID = id });
                }
            }
            return result;
        }

        /// <summary>
        /// 任务分配规则页面导入数据
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        public List<SyncResult> ImportData(List<TaskAssignRuleEditDTO> datas)
        {
            // Each DTO is saved inside its own database transaction, so a bad row does not undo
            // the rows saved before it.
            List<SyncResult> result = new List<SyncResult>();

            foreach (var item in datas)
            {
                // This transaction wraps the unit-of-work commit made inside SaveTaskAssignRule;
                // only the explicit Commit here makes the row final.
                using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        bool b = SaveTaskAssignRule(item);
                        if (b)
                        {
                            transaction.Commit();
                            result.Add(new SyncResult { IS_OK = "Y", DATA_ID = item.TASK_ASSIGN_RULE_ID });
                        }
                        else
                        {
                            //  事物重置
                            _unitofWork.Reset();
                            transaction.Rollback();
                            result.Add(new SyncResult { IS_OK = "N", ERROR_MSG = C.R("TaskPerformance_000832"/*任务分配规则数据保存失败。*/), DATA = item, DATA_ID = item.TASK_ASSIGN_RULE_ID });
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed rollback is only logged, so the original error is still
                        // reported and the loop goes on to the next row.
                        try
                        {
                            //  事物重置
                            _unitofWork.Reset();
                            transaction.Rollback();
                        }
                        catch (Exception ex2)
                        {
                            LogEx.LogDebug(ex2.Message);
                        }
                        result.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message, DATA = item, DATA_ID = item.TASK_ASSIGN_RULE_ID });
                    }
                }
            }
            return result;
        }


        #region 分配拣货任务
        /// <summary>
        /// Reset is called after the header is loaded because it leaves rule and taskAssignRuleId
        /// alone and clears only the cached detail, filters, query and user id.
        /// </summary>
        public void Init(string taskAssignRuleId)
        {
            this.taskAssignRuleId = taskAssignRuleId;
            this.rule = _crud.GetByID<task_assign_rule>(taskAssignRuleId);
            Reset();
        }

        /// <summary>
        /// Reset must run first here because it nulls ruleDetail; the header field keeps whatever
        /// an earlier Init(string) loaded.
        /// </summary>
        public void Init(task_assign_rule_detail ruleDetail)
        {
            Reset();
            this.taskAssignRuleId = ruleDetail.TASK_ASSIGN_RULE_ID;
            this.ruleDetail = ruleDetail;
        }

        /// <summary>
        /// Must come after Init, whose Reset clears it, and before the first search, because
        /// BuildConditions reads UserId once for the authorised areas.
        /// </summary>
        public void SetUserId(string userId)
        {
            this.userId = userId;
        }

        /// <summary>
        /// Options, mode, the count map and the preset stock-up list survive Reset.
        /// </summary>
        private void Reset()
        {
            query = null;
            ruleDetail = null;
            ruleLocFilters = null;
            userId = null;
        }

        /// <summary>
        /// Caller's options; InitByOption replaces null with defaultOptions and keeps that object
        /// for later runs.
        /// </summary>
        AssignTaskByUserLisenseOptions options = null;

        AssignTaskByUserLisenseOptions defaultOptions = null;

        public void SetOptions(AssignTaskByUserLisenseOptions options)
        {
            this.options = options;
        }

        /// <summary>
        /// The defaults take the limit from TASK_ASSIGN_NUMBER and leave IsIncludeAuthUserArea
        /// unset, which reads as false.
        /// </summary>
        private void SetDefaultOption()
        {
            defaultOptions = new AssignTaskByUserLisenseOptions { TaskNumberName = "TASK_ASSIGN_NUMBER", };
        }

        /// <summary>
        /// Chooses which detail column is the per-user limit. With TaskNumberName "MAX_TASK_COUNT"
        /// and MAX_TASK_COUNT 4 the limit is 4; a null column gives 0, which CheckeTaskNumber
        /// rejects unless the mode is AssignAll.
        /// </summary>
        private void InitByOption()
        {
            if (options == null)
            {
                options = defaultOptions;
            }
            this.AssignMaxTaskNumberName = options.TaskNumberName;

            if (options.TaskNumberName == "TASK_ASSIGN_NUMBER")
            {
                this.AssignMaxTaskNumber = RuleDetail.TASK_ASSIGN_NUMBER.GetValueOrDefault();
            }
            else if (options.TaskNumberName == "MAX_TASK_COUNT")
            {
                this.AssignMaxTaskNumber = RuleDetail.MAX_TASK_COUNT.GetValueOrDefault();

            }
            else
            {
                // Any other name falls back to TASK_ASSIGN_NUMBER, and the name is rewritten too,
                // so the CheckeTaskNumber message names the column actually used.
                this.AssignMaxTaskNumberName = "TASK_ASSIGN_NUMBER";
                this.AssignMaxTaskNumber = RuleDetail.TASK_ASSIGN_NUMBER.GetValueOrDefault();
            }
        }

        /// <summary>
        /// 分配任务。
        /// </summary>
        public void AssignTask(string taskOrderType = null, SearchParameters taskSearch = null)
        {
            // A preset stock-up list skips all checks and InitByOption. Otherwise the order
            // matters: the header must exist and be active before RuleDetail is read, and
            // InitByOption must set the limit before CheckeTaskNumber tests it.
            if (!IsDirectAssign)
            {
                CheckRuleExist();
                CheckRuleActive();
                InitByOption();
                CheckeTaskType();
                CheckeTaskMode();
                CheckeTaskNumber();
            }

            // An empty search adds no caller conditions, so only the rule's conditions and filters
            // apply.
            if (taskSearch == null)
            {
                taskSearch = new SearchParameters();
            }

            //任务分配方式为拣货单时执行
            if (string.IsNullOrEmpty(taskOrderType) || taskOrderType == TaskAssignOrderType.Picking.Ordinal().ToString())
            {
                // A null or empty order type runs both passes, pick first; the caller's QueryModel
                // is used by both.
                var needToAssigns = CalcAssignTask(taskSearch.QueryModel);
                AssginTask(needToAssigns);

            }

            //  出库作业单优先分配
            if (string.IsNullOrEmpty(taskOrderType) || taskOrderType == TaskAssignOrderType.StockUp.Ordinal().ToString())
            {
                List<v_shipping_stockup_assign_task> needToAssingStockups;
                // In direct mode the preset list is designated as given, with no search, grouping
                // or limit.
                if (IsDirectAssign)
                {
                    needToAssingStockups = assignStockupTasks;
                }
                else
                {
                    needToAssingStockups = CalcStockupAssignTask(taskSearch.QueryModel);
                }
                AssginStockupTask(needToAssingStockups);
            }
            // Both passes share this one commit, so an exception in the stock-up pass leaves the
            // pick updates uncommitted too.
            _unitofWork.Commit();
        }

        /// <summary>
        /// Rows are split by IS_ASSIGN. Groups already assigned to UserId use up part of the limit,
        /// and the rest is filled with unassigned groups in the order GroupTask returns them.
        /// </summary>
        private List<v_shipping_pick_assign_task> CalcAssignTask(QueryModel taskSearch = null)
        {
            List<v_shipping_pick_assign_task> list = new List<v_shipping_pick_assign_task>();
            //查询 已指定给登录用户 、 可分配 的任务集合


            var dict = GetPickTasks(taskSearch).GroupBy(n => n.IS_ASSIGN == "Y").ToDictionary(n => n.Key, n => n.ToList());
            //参数 控制参数  最终数据结果集  集合中的 SHIPPING_ORDER_ID 分组
            decimal controlNumber = AssignMaxTaskNumber;

            // Only groups assigned to this user count; rows assigned to other users are ignored.
            // With a limit of 5 and two held orders, controlNumber drops to 3 and at most three
            // free groups are taken.
            if (dict.ContainsKey(true))
            {
                //分组之后的 集合
                var exists = GroupTask(dict[true].Where(n => n.ASSIGN_BY == UserId).ToList()).Select(n => n.Item1).ToList();

                LogEx.LogInfo(string.Format(C.R("TaskPerformance_000836"), C.R("USER_ID"), UserId, string.Join(",", exists)));

                //已指定的规则最大任务数
                if (!IsAssignAll && exists.Count >= controlNumber)
                {
                    // With the limit already reached nothing new is chosen, and the log about
                    // missing free tasks below is skipped.
                    return list;
                }
                controlNumber -= exists.Count;
            }

            //已指定的单据数据已经超过最大请求数则不再进行分配 或不存在可分配的任务。
            if (IsAssignAll || controlNumber > 0)
            {
                if (dict.ContainsKey(false))
                {
                    //参与分配之后的 集合
                    var variables = GroupTask(dict[false]).ToList();

                    List<string> shoppingOrderIds = new List<string>();

                    // Every row of a chosen group is taken, so a group is never split and the row
                    // count can exceed the limit; AssignAll ignores controlNumber and takes every
                    // free group.
                    for (int i = 0; (IsAssignAll || (i < controlNumber)) && variables.Count > i; i++)
                    {
                        list.AddRange(variables[i].Item2);
                        shoppingOrderIds.Add(variables[i].Item1);
                    }
                    LogEx.LogInfo(string.Format(C.R("TaskPerformance_000837"), C.R("USER_ID"), UserId, string.Join(",", shoppingOrderIds)));
                }
            }
            // Logged when no unassigned pick task matched at all, whether or not the user already
            // holds some.
            if (!dict.ContainsKey(false))
            {
                LogEx.LogInfo(string.Format(C.R("TaskPerformance_000838"), C.R("USER_ID"), UserId));
            }
            return list;
        }

        /// <summary>
        /// Every pick detail row whose PICK_ID appears among the chosen tasks is marked with the
        /// user and the current local time; an empty list updates nothing.
        /// </summary>
        private void AssginTask(List<v_shipping_pick_assign_task> tasks)
        {
            //采用集合分批提交，break循环
            var ids = tasks.Select(n => n.PICK_ID).ToArray();
            var models = _crud.GetByQuery<shipping_pick_detail>(n => ids.Contains(n.PICK_ID))
                .ToList();
            foreach (var item in models)
            {
                item.IS_ASSIGN = "Y";
                item.ASSIGN_BY = UserId;
                item.ASSIGN_DATE = DateTime.Now;
                _crud.Update<shipping_pick_detail>(item);
            }

        }

        /// <summary>
        /// Same selection as CalcAssignTask over the stock-up view, with IS_DESIGNATE and
        /// DESIGNATE_BY in place of IS_ASSIGN and ASSIGN_BY. Here the limit counts the groups
        /// GroupTask forms, which may be order plus area or order plus zone.
        /// </summary>
        private List<v_shipping_stockup_assign_task> CalcStockupAssignTask(QueryModel taskSearch = null)
        {
            List<v_shipping_stockup_assign_task> list = new List<v_shipping_stockup_assign_task>();
            //查询 已指定给登录用户 、 可分配 的任务集合

            var dict = GetStockupTasks(taskSearch).GroupBy(n => n.IS_DESIGNATE == "Y").ToDictionary(n => n.Key, n => n.ToList());
            //参数 控制参数  最终数据结果集  集合中的 SHIPPING_ORDER_ID 分组
            decimal controlNumber = this.AssignMaxTaskNumber;

            if (dict.ContainsKey(true))
            {
                //已指定的集合
                var exists = GroupTask(dict[true].Where(n => n.DESIGNATE_BY == UserId).ToList()).Select(n => n.Item1).ToList();

                LogEx.LogInfo(string.Format(C.R("TaskPerformance_000836"), C.R("USER_ID"), UserId, string.Join(",", exists)));

                //已指定的规则最大任务数
                if (!IsAssignAll && exists.Count >= controlNumber)
                {
                    return list;
                }
                // The same group key applies to held and free tasks, so held groups are counted in
                // the same units as the ones handed out.
                controlNumber -= exists.Count;
            }

            //已指定的单据数据已经超过最大请求数则不再进行分配 或不存在可分配的任务。
            if (IsAssignAll || controlNumber > 0)
            {
                if (dict.ContainsKey(false))
                {
                    var variables = GroupTask(dict[false]).ToList();
                    List<string> shoppingOrderIds = new List<string>();

                    // Only the number of groups is bounded; each chosen group brings all of its
                    // rows.
                    for (int i = 0; (IsAssignAll || (i < controlNumber)) && variables.Count > i; i++)
                    {
                        list.AddRange(variables[i].Item2);
                        shoppingOrderIds.Add(variables[i].Item1);
                    }
                    LogEx.LogInfo(string.Format(C.R("TaskPerformance_000837"), C.R("USER_ID"), UserId, string.Join(",", shoppingOrderIds)));
                }
            }
            if (!dict.ContainsKey(false))
            {
                LogEx.LogInfo(string.Format(C.R("TaskPerformance_000838"), C.R("USER_ID"), UserId));
            }
            return list;
        }

        /// <summary>
        /// 分配出库验货任务
        /// </summary>
        /// <param name="tasks"></param>
        private void AssginStockupTask(List<v_shipping_stockup_assign_task> tasks)
        {
            //采用集合分批提交，break循环
            var shippingOrderIds = tasks.Select(n => n.SHIPPING_ORDER_ID).ToArray();
            //  不设置LineId的原因时考虑在此之前进行了拆分单拆分
            var details = _crud.GetByQuery<shipping_stockup_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && n.STOCKUP_STATUS_SC == OrderStatus.New);
            // Only rows still New are designated, and of those only the order lines present in the
            // task list, so lines of the same order outside the chosen groups stay free.
            foreach (var item in details)
            {
                if (tasks.Any(n => n.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && n.LINE_ID == item.LINE_ID))
                {
                    item.IS_DESIGNATE = "Y";
                    item.DESIGNATE_BY = UserId;
                    item.DESIGNATE_DATE = DateTime.Now;
                    _crud.Update<shipping_stockup_detail>(item);
                }

            }
        }


        /// <summary>
        /// Splits tasks into assignment units, each a key with its rows, and the limits count these
        /// units. Stock-up tasks in StockupTask mode with a dimension set form one unit per order
        /// and area or per order and zone; every other case groups by the single field that
        /// GetGroupFiled names.
        /// </summary>
        private List<Tuple<string, List<T>>> GroupTask<T>(List<T> list)
        {
            //出库验货单分配到同一个区的
            if (Mode == TaskAssignMode.StockupTask &&
                !string.IsNullOrEmpty(RuleDetail.ORDER_ASSIGN_DIMENSION) &&
                typeof(T) == typeof(v_shipping_stockup_assign_task))
            {
                var eTypelist = list as List<v_shipping_stockup_assign_task>;

                // Only the Area ordinal selects area; any other non-empty dimension groups by
                // zone.
                if (RuleDetail.ORDER_ASSIGN_DIMENSION == OrderAssignDimension.Area.Ordinal().ToString())
                {
                    // GenerateUniqueKey turns the composite key into one string, so the result has
                    // the same shape as single-field grouping; the cast back to List<T> holds
                    // because T was checked to be the stock-up view.
                    return eTypelist.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.AREA_ID }).Select(n => new Tuple<string, List<T>>(CommonMethod.GenerateUniqueKey(n.Key), n.ToList() as List<T>)).ToList();
                }
                else
                {
                    return eTypelist.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.ZONE_ID }).Select(n => new Tuple<string, List<T>>(CommonMethod.GenerateUniqueKey(n.Key), n.ToList() as List<T>)).ToList();
                }
            }
            // The field name becomes a compiled lambda reading that string property from each row.
            // In ByWaveId mode all tasks of one wave form one unit and count once against the
            // limit.
            DefaultLambdaExpression<T> expression = new DefaultLambdaExpression<T>();
            string groupFiled = GetGroupFiled();
            expression.Append(groupFiled);
            return list.GroupBy(expression.GetExpression<string>().Compile()).Select(n => new Tuple<string, List<T>>(n.Key, n.ToList())).ToList();
        }

        private string GetGroupFiled()
        {
            // Reads the cached detail field and takes Value without a null check, so the mode must
            // convert; CheckeTaskMode ensures that on the checked path.
            TaskAssignMode? taskAssignMode = ruleDetail.TASK_ASSIGN_MODE.ToEnum<TaskAssignMode>();
            switch (taskAssignMode.Value)
            {
                case TaskAssignMode.AssignAll:
                    return nameof(v_shipping_pick_assign_task.SHIPPING_ORDER_ID);
                case TaskAssignMode.StockupTask:
                    return nameof(v_shipping_stockup_assign_task.SHIPPING_ORDER_ID);
                case TaskAssignMode.ByWaveId:
                    return nameof(v_shipping_pick_assign_task.WAVE_ID);
                // The automatic assignment's modes (UserLisenseService.AutoAssignOrderStockupTask) count the tasks a user
                // holds by the groups it hands out: the order's, or the wave's.
                case TaskAssignMode.Order:
                    return nameof(v_shipping_stockup_assign_task.SHIPPING_ORDER_ID);
                case TaskAssignMode.Wave:
                    return nameof(v_shipping_stockup_assign_task.WAVE_ID);
                default:
                    // Modes not listed give null, leaving GroupTask with no field to group by.
                    return null;
            }
        }

        private void BuildConditions()
        {
            #region 构建查询条件

            // Built once per Init, so later searches reuse these conditions, including the user
            // areas read for the UserId current at build time.
            if (query != null)
            {
                return;
            }
            query = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel();
            query.Items = new List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>();

            //查询条件
            if (Mode == TaskAssignMode.ByWaveId)
            {
                // Two WAVE_ID conditions, the second with an empty-string value;
                // GetAlreadyTaskCount adds the same pair to a caller's search.
                query.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "WAVE_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Null });
                query.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "WAVE_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Null, Value = string.Empty });
            }

            // Each setting is a comma-separated list turned into an In condition: EXECUTE_AREA
            // "A01,A02" gives AREA_ID In [A01, A02]. Empty settings add nothing.
            if (!string.IsNullOrEmpty(RuleDetail.EXECUTE_AREA))
            {
                query.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "AREA_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In, Value = RuleDetail.EXECUTE_AREA.Split(',') });
            }
            if (!string.IsNullOrEmpty(RuleDetail.EXECUTE_ZONE))
            {
                query.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "ZONE_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In, Value = RuleDetail.EXECUTE_ZONE.Split(',') });
            }
            if (!string.IsNullOrEmpty(RuleDetail.LOC_USAGE))
            {
                query.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "LOC_USAGE_SC", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In, Value = RuleDetail.LOC_USAGE.Split(',') });
            }
            if (!string.IsNullOrEmpty(RuleDetail.CUSTOMER_TYPE_PSC))
            {
                query.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "CUSTOMER_TYPE_PSC", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In, Value = RuleDetail.CUSTOMER_TYPE_PSC.Split(',') });
            }
            if (!string.IsNullOrEmpty(RuleDetail.ORDER_TYPE_SC))
            {
                query.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "ORDER_TYPE_SC", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In, Value = RuleDetail.ORDER_TYPE_SC.Split(',') });
            }

            // The user's authorised areas add a further AREA_ID In condition beside any
            // EXECUTE_AREA one, not in place of it.
            if (IsIncludeAuthUserArea)
            {
                var areas = _unitofWork.DataContext.user_area.AsNoTracking().Where(f => f.USER_ID == UserId).Select(n => n.AREA_ID).ToList();
                query.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "AREA_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In, Value = areas });
            }
            #endregion
        }

        /// <summary>
        /// 过滤引导库位名称
        /// </summary>
        private IQueryable<T> RuleFilter<T>(IQueryable<T> search, string filterTable) where T : class
        {
            // Filter rows of the given table become rule-set values (sequence, field, group,
            // logic, operator, value), which the framework renders as one condition string.
            var guideStr = Quantum.FrameWorkCore.WebUI.QtRuleSet.BuildSqlWhereByRule(LocFilters.Where(x => x.FILTER_TABLE == filterTable).ToList().Select(s => new RuleSetValue
            {
                SortId = Convert.ToInt32(s.SEQ_NO),
                FiledValue = s.FILTER_FIELD,
                Group = s.GROUP,
                Logic = s.LOGIC,
                Op = s.OPERATOR,
                Val = s.FILTER_VALUE
            }).ToList()).ToString();

            if (!string.IsNullOrEmpty(guideStr))
            {
                // Applied as a Dynamic LINQ string predicate; with no rows for the table the
                // string is empty and the query is unchanged.
                search = search.Where("(" + guideStr + ")");
            }
            return search;
        }

        /// <summary>
        /// Narrows a view query in three steps: the rule's cached conditions, the caller's search,
        /// then the rule's LOCATION filters. Each step can only shrink the result.
        /// </summary>
        private IQueryable<T> Append<T>(IQueryable<T> search, QueryModel taskSearch = null) where T : class
        {
            // A query not built yet, or one with no items, adds nothing.
            if (query != null && query.Items.Count > 0)
            {
                search = search.Where(query);
            }
            if (taskSearch != null)
            {
                //追加分配任务查询条件
                search = search.Where(taskSearch);
            }
            //追加规则过滤条件
            return RuleFilter(search, "LOCATION");
        }


        /// <summary>
        /// Only detail lines of type "PK" may assign tasks here; an empty type and any other type
        /// raise different messages.
        /// </summary>
        private void CheckeTaskType()
        {
            if (string.IsNullOrEmpty(RuleDetail.TASK_ASSIGN_TYPE))
            {
                //任务规则中必须指定分配类型。任务分配规则主键值:{0}，配置项缺失:{1}
                throw new BusinessException(string.Format(C.R("TaskPerformance_000840"), C.R("TASK_ASSIGN_RULE_ID"), rule.TASK_ASSIGN_RULE_ID, C.R("TASK_ASSIGN_TYPE")));
            }
            if (RuleDetail.TASK_ASSIGN_TYPE != "PK")
            {
                //分配拣货单任务时，任务分配类型必须设置为{0}。任务分配规则主键值:{1}，配置项:{2}
                throw new BusinessException(string.Format(C.R("TaskPerformance_000841"), C.R("TASK_ASSIGN_RULE_ID"), rule.TASK_ASSIGN_RULE_ID, C.R("TASK_ASSIGN_TYPE")));
            }
        }

        /// <summary>
        /// The rule detail must name a task assign mode that TaskAssignMode knows.
        /// </summary>
        private void CheckeTaskMode()
        {
            // A value that does not convert to TaskAssignMode fails the same way as an empty one.
            if (string.IsNullOrEmpty(RuleDetail.TASK_ASSIGN_MODE) || RuleDetail.TASK_ASSIGN_MODE.ToEnum<TaskAssignMode>() == null)
            {
                //任务规则中必须指定分配方式。任务分配规则主键值:{0}，配置项缺失:{1}
                throw new BusinessException(string.Format(C.R("TaskPerformance_000840"), C.R("TASK_ASSIGN_RULE_ID"), rule.TASK_ASSIGN_RULE_ID, C.R("TASK_ASSIGN_MODE")));
            }
        }

        /// <summary>
        /// The pick tasks matching the rule's conditions, the caller's search and the rule's
        /// location filters.
        /// </summary>
        private List<v_shipping_pick_assign_task> GetPickTasks(QueryModel taskSearch = null)
        {
            // BuildConditions must run before Append, which reads the cached query.
            BuildConditions();
            return Append(_crud.GetQueryableByQuery<v_shipping_pick_assign_task>(), taskSearch).ToList();
        }

        /// <summary>
        /// The stock-up tasks matching the rule's conditions, the caller's search and the rule's
        /// location filters.
        /// </summary>
        private List<v_shipping_stockup_assign_task> GetStockupTasks(QueryModel taskSearch = null)
        {
            BuildConditions();
            return Append(_crud.GetQueryableByQuery<v_shipping_stockup_assign_task>(), taskSearch).ToList();
        }

        /// <summary>
        /// Converted once from the detail's TASK_ASSIGN_MODE and kept in the public mode field.
        /// Reset does not clear it, so a later Init keeps the first mode unless mode is set again;
        /// an unconvertible value reads as the enum default.
        /// </summary>
        public TaskAssignMode Mode
        {
            get
            {
                if (!mode.HasValue)
                {
                    mode = this.ruleDetail.TASK_ASSIGN_MODE.ToEnum<TaskAssignMode>();
                }
                return mode.GetValueOrDefault();
            }
        }

        /// <summary>
        /// 是否包含所有仓库下剩余的任务
        /// </summary>
        public bool IsIncludeAllWarehouseTask { 
            get=>isIncludeAllWarehouseTask;
            // Turning it on starts an empty per-user count map and turning it off drops the map,
            // so setting true again discards counts already stored.
            set {
                isIncludeAllWarehouseTask = value;
                if (isIncludeAllWarehouseTask)
                {
                    aleadyTaskCountMap = new Dictionary<string, int>();
                }
                else
                {
                    aleadyTaskCountMap = null;
                }
            }
        }
        /// <summary>
        /// 包含所有仓库下剩余的任务
        /// </summary>
        public bool isIncludeAllWarehouseTask;

        /// <summary>
        /// 是否直接分配，而不需要校验规则和参数的合理性。
        /// </summary>
        public bool IsDirectAssign { get { return assignStockupTasks != null; } }

        /// <summary>
        /// 包含授权仓库区域 (the default options' when none were set, as InitByOption takes them)
        /// </summary>
        public bool IsIncludeAuthUserArea { get { return (options ?? defaultOptions).IsIncludeAuthUserArea.GetValueOrDefault(); } }

        /// <summary>
        /// 检查任务最大请求数。
        /// </summary>
        public void CheckeTaskNumber()
        {
            // AssignAll rules need no limit; every other mode needs a positive count from the
            // column InitByOption chose.
            if (!IsAssignAll && AssignMaxTaskNumber <= 0)
            {
                //任务规则配置错误，必须指定分配的任务数。任务分配规则主键值:{0}，配置名:{1}，指定任务数:{2}
                throw new BusinessException(string.Format(C.R("TaskPerformance_000844"),C.R("TASK_ASSIGN_RULE_ID"), rule.TASK_ASSIGN_RULE_ID, C.R(AssignMaxTaskNumberName), AssignMaxTaskNumber));
            }
        }


        private string AssignMaxTaskNumberName { get; set; }

        /// <summary>
        /// Per-user limit in task groups; only InitByOption sets it.
        /// </summary>
        private decimal AssignMaxTaskNumber { get; set; }

        private void CheckRuleExist()
        {
            // Checked first because RuleDetail and every later message read the header.
            if (this.rule == null)
            {
                //传入的任务分配规则主键值不存在。主键值:{0}。
                throw new BusinessException(string.Format(C.R("Review_000571"),C.R("TASK_ASSIGN_RULE_ID"), this.taskAssignRuleId));
            }
        }

        private void CheckRuleActive()
        {
            // Only IS_ACTIVE "Y" counts as active; null or any other value stops assignment.
            if (this.rule.IS_ACTIVE != "Y")
            {
                //任务分配规则暂停使用，禁止分配任务。任务分配规则主键值:{0}。
                throw new BusinessException(string.Format(C.R("TaskPerformance_000842"), C.R("TASK_ASSIGN_RULE_ID"), rule.TASK_ASSIGN_RULE_ID));
            }
        }

        /// <summary>
        /// A non-null list puts the instance into direct mode (IsDirectAssign); Reset does not
        /// clear it, so the mode lasts until another list or null is set.
        /// </summary>
        public void SetStockupsTask(List<v_shipping_stockup_assign_task> tasks)
        {
            this.assignStockupTasks = tasks;
        }

        /// <summary>
        /// For the stock-up order type this counts the task groups that match the rule, its filters
        /// and the caller's search, grouped as GroupTask groups them. The user's entry in the count
        /// map is added when IsIncludeAllWarehouseTask is on; any other order type gives 0.
        /// </summary>
        public int GetAlreadyTaskCount(string taskOrderType, SearchParameters taskSearch)
        {
            if (Mode == TaskAssignMode.ByWaveId)
            {
                if (taskSearch == null)
                {
                    taskSearch = new SearchParameters();
                }
                // The caller's search object is changed in place. In ByWaveId mode the WAVE_ID
                // pair is added only when the search has no WAVE_ID condition of its own, so a
                // caller's wave condition is kept unchanged.
                if (taskSearch.QueryModel.Items.FirstOrDefault(n => n.Field == "WAVE_ID") == null)
                {
                    taskSearch.QueryModel.Items.Add(new ConditionItem { Field = "WAVE_ID", Method = QueryMethod.Null });
                    taskSearch.QueryModel.Items.Add(new ConditionItem { Field = "WAVE_ID", Method = QueryMethod.Null, Value = string.Empty });
                }
            }
            if (taskOrderType == TaskAssignOrderType.StockUp.Ordinal().ToString())
            {
                // Every matching group counts, designated or not, because GetStockupTasks does not
                // filter on IS_DESIGNATE.
                var taskList = GroupTask(GetStockupTasks(taskSearch.QueryModel)).Count;

                if (aleadyTaskCountMap != null && aleadyTaskCountMap.ContainsKey(UserId))
                {
                    taskList += aleadyTaskCountMap[UserId];
                }
                //当前已经分配的出库作业单数量
                return taskList;
            }
            return 0;
        }

        #endregion
    }
}
