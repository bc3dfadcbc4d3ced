/*
 * Manages task dispatch rules, the numbered lines under each rule and the sort rows under each
 * line, all through one repository and unit of work. The create, edit and delete methods share one
 * pattern: check required fields, load the parent into the rule, detail or detailDefault field,
 * check that it exists, fill defaults, map the DTO onto an entity and commit. Those three fields
 * are shared state, and the line-id generators read whatever rule and detail an earlier step
 * loaded, so Init, GetDetail or BuildTemporaryData must run first. GenerateDetailSort and
 * DetailSortConvertField convert between two flat sort field and direction pairs and numbered sort
 * rows.
 */
using Microsoft.EntityFrameworkCore.Internal;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Setting
{
    /// <summary>
    ///     任务调度规则
    /// </summary>
    public partial class TaskDispatchRuleService
    {
        private readonly ITemporaryInsertData<task_dispatch_rule_detail_sort> temporaryInsertDataSort;

        private readonly UnitOfWorkWrap<scmwmsContext> unitOfWork;

        private readonly CrudRepositoryBase repo;

        /// <summary>
        /// Set by Init, which may store null when the id is not found, or by BuildTemporaryData;
        /// CheckExist and CheckAlreadyExist test it, and both max-line-id queries filter on its
        /// TASK_DISPATCH_RULE_ID.
        /// </summary>
        private task_dispatch_rule rule;
        /// <summary>
        ///     真实数据
        /// </summary>
        private task_dispatch_rule_detail detail;

        /// <summary>
        /// Set by DeleteDetailSort and EditDetailSort from a GUID lookup; CheckExistDetailDefault
        /// throws when that lookup found nothing.
        /// </summary>
        private task_dispatch_rule_detail_sort detailDefault;

        private readonly BaseService baseService;

        public TaskDispatchRuleService(UnitOfWorkWrap<scmwmsContext> unitOfWork, CrudRepositoryBase repo, BaseService service, ITemporaryInsertData<task_dispatch_rule_detail_sort> temporaryInsertDataSort)
        {
            this.unitOfWork = unitOfWork;
            this.repo = repo;
            this.baseService = service;
            this.temporaryInsertDataSort = temporaryInsertDataSort;
        }

        /// <summary>
        ///     Detail
        /// </summary>
        public task_dispatch_rule_detail Detail => detail;

        /// <summary>
        ///     查询
        /// </summary>
        /// <returns></returns>
        public List<task_dispatch_rule> GetAll()
        {
            return repo.GetAll<task_dispatch_rule>();
        }

        /// <summary>
        ///     初始化
        /// </summary>
        /// <param name="id"></param>
        public void Init(string id)
        {
            // Replaces the shared rule even when the result is null, so a missing id makes a later
            // CheckExist throw instead of leaving an earlier rule in place.
            rule = Get(id);
        }

        /// <summary>
        ///     初始化
        /// </summary>
        /// <param name="guID"></param>
        public void InitDetail(string guID)
        {
            detail = GetDetail(guID);
        }

        /// <summary>
        ///     Detail
        /// </summary>
        public task_dispatch_rule_detail_sort DetailDefault => detailDefault;

        /// <summary>
        /// The rule's default sort rows; with lineId only those of that line.
        /// </summary>
        public List<task_dispatch_rule_detail_sort> GetDetailDefaultSorts(string id, decimal? lineId = null)
        {
            // When lineId is null the second condition holds for every row, so all sort rows of
            // the rule are returned; otherwise only that line's rows are returned.
            return repo.GetByQuery<task_dispatch_rule_detail_sort>(s => s.TASK_DISPATCH_RULE_ID == id && (lineId == null || s.LINE_ID == lineId), true, true);
        }

        /// <summary>
        ///     创建
        /// </summary>
        /// <param name="data"></param>
        public void Create(TaskDispatchRuleEditDTO data)
        {
            // Loads the rule under the new id first so that CheckAlreadyExist can reject a
            // duplicate; that check reads the shared field, so this order is required.
            Init(data.TASK_DISPATCH_RULE_ID);
            CheckAlreadyExist();
            CheckRequire(data);
            CheckPassage(data.PASSAGE_ID);
            // No rule id is passed here, so passages held by any existing rule count as taken.
            CheckPassageused(data.PASSAGE_ID);
            SetDefault(data);
            var insertData = WmsAutoMapper.Mapper.Map<TaskDispatchRuleEditDTO, task_dispatch_rule>(data, new task_dispatch_rule());
            unitOfWork.Insert(insertData);
            unitOfWork.Commit();
        }

        private void CheckPassage(string passageId)
        {
            if (passageId.ToDecimal() == 0)
            {
                throw new BusinessException("PASSAGE_ID:不能为0");
            }
        }

        /// <summary>
        ///     修改
        /// </summary>
        /// <param name="data"></param>
        /// <exception cref="BusinessException"></exception>
        public void Edit(TaskDispatchRuleEditDTO data)
        {
            CheckRequire(data);
            Init(data.TASK_DISPATCH_RULE_ID);
            CheckExist();
            // Passes the rule's own id so its current passages are left out of the clash check;
            // without this, saving a rule with unchanged passages would always throw.
            CheckPassageused(data.PASSAGE_ID, data.TASK_DISPATCH_RULE_ID);
            SetDefault(data);
            // Maps onto the entity that Init loaded instead of a new one, so the update is applied
            // to the existing row.
            var updateData = WmsAutoMapper.Mapper.Map(data, rule);
            repo.Update(updateData);
            unitOfWork.Commit();
        }

        /// <summary>
        ///     删除
        /// </summary>
        /// <param name="id"></param>
        public void Delete(string id)
        {
            // Delete runs the same lookup and existence check as Edit, so an unknown id throws
            // rather than deleting nothing.
            Init(id);
            CheckExist();
            unitOfWork.Delete(rule);
            unitOfWork.Commit();
        }

        /// <summary>
        ///     新建
        /// </summary>
        /// <param name="data"></param>
        public void CreateDetail(TaskDispatchRuleDetailEditDTO data)
        {
            CheckRequire(data);
            Init(data.TASK_DISPATCH_RULE_ID);
            CheckExist();
            data.ConvertNULL();
            baseService.AutoFillModelData(data);
            var insertData = WmsAutoMapper.Mapper.Map(data, new task_dispatch_rule_detail());
            insertData.LINE_ID = GenerateDetailMaxLineId();
            insertData.GUID = CommonMethod.GenerateGUID();
            // Kept in the shared field so the caller can read the new line, with its generated
            // LINE_ID and GUID, through the Detail property.
            detail = insertData;
            unitOfWork.Insert(insertData);
            unitOfWork.Commit();
        }

        /// <summary>
        ///     修改
        /// </summary>
        /// <param name="data"></param>
        public void EditDetail(TaskDispatchRuleDetailEditDTO data)
        {
            CheckRequire(data);
            Init(data.TASK_DISPATCH_RULE_ID);
            CheckExist();
            // The line is looked up by its GUID alone; CheckExistDetail then throws if nothing was
            // found.
            detail = GetDetail(data.GUID);
            CheckExistDetail();
            data.ConvertNULL();
            baseService.AutoFillModelData(data);
            var updateData = WmsAutoMapper.Mapper.Map(data, detail);
            repo.Update(updateData);
            unitOfWork.Commit();
        }

        /// <summary>
        ///     删除
        /// </summary>
        public void DeleteDetail(string id)
        {
            // Builds a query with one condition that matches GUID against id, and removes the
            // matching lines in a single batch without loading or checking them first.
            var query = new QueryModel()
            {
                Items = new List<ConditionItem>
                {
                    new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "GUID", Value = id }
                }
            };
            unitOfWork.BatchDelete<task_dispatch_rule_detail>(query);
            unitOfWork.Commit();
        }

        /// <summary>
        ///     删除
        /// </summary>
        public void DeleteDetailSort(string guId)
        {
            detailDefault = GetDetailSort(guId);
            // An unknown GUID returns without deleting or committing, so deleting the same row
            // twice raises no error.
            if (detailDefault == null)
            {
                return;
            }
            unitOfWork.Delete(detailDefault);
            unitOfWork.Commit();
        }

        /// <summary>
        /// Turns the two flat sort settings into at most two sort-row DTOs for the
        /// device_interactive_task table. EXECUTE_SEQ_NO follows the slot, not the count: if only
        /// SORT_FIELD2 is set, the result is one row with sequence 2. LINE_ID and GUID are left
        /// unset for the caller to fill.
        /// </summary>
        public List<TaskDispatchRuleDetailSortEditDTO> GenerateDetailSort(TaskSchedulerRuleDetailEditDTO data)
        {
            var result = new List<TaskDispatchRuleDetailSortEditDTO>();
            if (!string.IsNullOrEmpty(data.SORT_FIELD1))
            {
                result.Add(new TaskDispatchRuleDetailSortEditDTO()
                {
                    TASK_DISPATCH_RULE_ID = data.TASK_SCHEDULER_RULE_ID,
                    FIELD = data.SORT_FIELD1,
                    TABLE_NAME = "device_interactive_task",
                    EXECUTE_SEQ_NO = 1,
                    SORT_SC = data.SORT_SC1
                });
            }

            if (!string.IsNullOrEmpty(data.SORT_FIELD2))
            {
                result.Add(new TaskDispatchRuleDetailSortEditDTO()
                {
                    TASK_DISPATCH_RULE_ID = data.TASK_SCHEDULER_RULE_ID,
                    FIELD = data.SORT_FIELD2,
                    TABLE_NAME = "device_interactive_task",
                    EXECUTE_SEQ_NO = 2,
                    SORT_SC = data.SORT_SC2
                });
            }
            return result;
        }

        /// <summary>
        /// The reverse of GenerateDetailSort. Rows arrive ordered by EXECUTE_SEQ_NO, and the first
        /// two fill slots 1 and 2; any further rows are dropped. With one row the second pair stays
        /// null, and with no rows all four values are null.
        /// </summary>
        public TaskSchedulerRuleDetailEditDTO DetailSortConvertField(string taskSchedulerRuleId, decimal lineId)
        {
            var result = GetDetailSort(taskSchedulerRuleId, lineId).Take(2).ToList();

            return new TaskSchedulerRuleDetailEditDTO()
            {
                SORT_FIELD1 = result.FirstOrDefault()?.FIELD,
                SORT_SC1 = result.FirstOrDefault()?.SORT_SC,
                SORT_FIELD2 = result.ElementAtOrDefault(1)?.FIELD,
                SORT_SC2 = result.ElementAtOrDefault(1)?.SORT_SC
            };
        }

        /// <summary>
        ///     新建
        /// </summary>
        /// <param name="data"></param>
        public void CreateDetailSort(TaskDispatchRuleDetailSortEditDTO data)
        {
            CheckRequire(data);
            Init(data.TASK_DISPATCH_RULE_ID);
            CheckExist();
            // The line is found by rule id and LINE_ID and must exist before a sort row is
            // attached; GenerateDetailSortMaxLineId below reads both this detail and the rule.
            detail = GetDetail(rule.TASK_DISPATCH_RULE_ID, data.LINE_ID);
            CheckExistDetail();
            data.GUID = CommonMethod.GenerateGUID();
            // One past the highest SORT_LINE_ID of this line's rows: existing rows 1 and 3 give 4,
            // and a line with no rows gives 1.
            data.SORT_LINE_ID = GenerateDetailSortMaxLineId();
            data.ConvertNULL();
            baseService.AutoFillModelData(data);
            var insertData = WmsAutoMapper.Mapper.Map(data, new task_dispatch_rule_detail_sort());
            unitOfWork.Insert(insertData);
            unitOfWork.Commit();
        }
        /// <summary>
        /// Adds a sort row without reading the rule or the line from the database.
        /// BuildTemporaryData sets the shared fields only so that GenerateDetailSortMaxLineId can
        /// filter on their ids. No required-field or existence check runs on this path.
        /// </summary>
        public void CreateSort(TaskDispatchRuleDetailSortEditDTO data)
        {

            BuildTemporaryData(data);
            data.GUID = CommonMethod.GenerateGUID();
            data.SORT_LINE_ID = GenerateDetailSortMaxLineId();
            data.ConvertNULL();
            baseService.AutoFillModelData(data);
            var insertData = WmsAutoMapper.Mapper.Map(data, new task_dispatch_rule_detail_sort());
            unitOfWork.Insert(insertData);
            unitOfWork.Commit();
        }

        /// <summary>
        /// Overwrites rule and detail with unsaved objects that hold only the ids the max-line-id
        /// query needs; neither object is inserted.
        /// </summary>
        private void BuildTemporaryData(TaskDispatchRuleDetailSortEditDTO data)
        {
            rule = new task_dispatch_rule()
            {
                TASK_DISPATCH_RULE_ID = data.TASK_DISPATCH_RULE_ID
            };
            detail = new task_dispatch_rule_detail()
            {
                TASK_DISPATCH_RULE_ID = data.TASK_DISPATCH_RULE_ID,
                LINE_ID = data.LINE_ID
            };
        }

        /// <summary>
        ///     修改
        /// </summary>
        /// <param name="data"></param>
        public void EditDetailSort(TaskDispatchRuleDetailSortEditDTO data)
        {
            CheckRequire(data);
            Init(data.TASK_DISPATCH_RULE_ID);
            CheckExist();
            detail = GetDetail(rule.TASK_DISPATCH_RULE_ID, data.LINE_ID);
            CheckExistDetail();
            // Loaded by GUID after the rule and line checks pass; CheckExistDetailDefault throws
            // if the sort row is missing.
            detailDefault = GetDetailSort(data.GUID);
            CheckExistDetailDefault();
            data.ConvertNULL();
            baseService.AutoFillModelData(data);
            var updateData = WmsAutoMapper.Mapper.Map(data, detailDefault);
            repo.Update(updateData);
            unitOfWork.Commit();
        }

        public decimal GenerateDetailMaxLineId()
        {
            return GetDetailMaxLineId() + 1;
        }

        /// <summary>
        /// Filters on the shared rule, so Init must have loaded it; FirstOrDefault returns 0 when
        /// the rule has no lines, which GenerateDetailMaxLineId turns into 1.
        /// </summary>
        private decimal GetDetailMaxLineId()
        {
            return repo.GetQueryableByQuery<task_dispatch_rule_detail>(a => a.TASK_DISPATCH_RULE_ID == rule.TASK_DISPATCH_RULE_ID, false)
                      .OrderByDescending(a => a.LINE_ID)
                      .Select(w => w.LINE_ID)
                      .FirstOrDefault();
        }

        public decimal GenerateDetailSortMaxLineId()
        {
            return GetDetailDefaultMaxLineId() + 1;
        }

        private void SetDefault(TaskDispatchRuleEditDTO data)
        {
            // IS_ACTIVE is replaced by its ToEmptyConvert result before the base service fills the
            // common fields; Create and Edit both call this after their checks.
            data.IS_ACTIVE = data.IS_ACTIVE.ToEmptyConvert();
            baseService.AutoFillModelData(data);
        }

        /// <summary>
        /// Collects PASSAGE_ID from every rule the page search returns, splits each comma-separated
        /// value and reports the input ids that are already present. Example: input "3,5" while
        /// another rule holds "1,3" gives the overlap "3", which goes into the exception message.
        /// When id is given, that rule is excluded from the search.
        /// </summary>
        private void CheckPassageused(string passageId, string id = "")
        {
            var search = CommonMethod.BuildSearchParameters(9999);
            if (!string.IsNullOrEmpty(id))
            {
                search.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                {
                    Field = "TASK_DISPATCH_RULE_ID",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.NotEqual,
                    Value = id
                });
            }
            // Ids are compared as exact strings after splitting, so " 3" and "3" do not match.
            var inputPassageIds = passageId.Split(",").ToList();
            var usedPassageIds = repo.GetByPage<task_dispatch_rule>(search).Select(s => s.PASSAGE_ID)
                         .ToList().SelectMany(s => s.Split(',')).ToList();
            var hasUsedPassageIds = inputPassageIds.Where(a => usedPassageIds.Contains(a)).ToList().Plain(",");
            // An empty overlap means no passage clashes and the method returns normally.
            if (!string.IsNullOrWhiteSpace(hasUsedPassageIds))
            {
                throw new BusinessException(string.Format(C.R("Setting_000753"), hasUsedPassageIds));
            }
        }

        private void CheckExistDetailDefault()
        {
            if (detailDefault == null)
            {
                throw new BusinessException(C.R("NO_DATA_DETAIL"));
            }
        }

        /// <summary>
        /// A sort row needs both a table name and a field; each missing value throws with its own
        /// field name in the message.
        /// </summary>
        private static void CheckRequire(TaskDispatchRuleDetailSortEditDTO data)
        {
            if (string.IsNullOrWhiteSpace(data.TABLE_NAME))
            {
                throw new BusinessException(string.Format(C.R("Setting_000754"), C.R("TABLE_NAME")));
            }

            if (string.IsNullOrWhiteSpace(data.FIELD))
            {
                throw new BusinessException(string.Format(C.R("Setting_000754"), C.R("FIELD")));
            }
        }

        /// <summary>
        /// Create and Edit call this check, and in Edit it runs before Init, so a blank id fails
        /// before any database read.
        /// </summary>
        private static void CheckRequire(TaskDispatchRuleEditDTO data)
        {
            if (string.IsNullOrWhiteSpace(data.TASK_DISPATCH_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("Setting_000754"), C.R("TASK_DISPATCH_RULE_ID")));
            }

            if (string.IsNullOrWhiteSpace(data.TASK_DISPATCH_RULE_NAME))
            {
                throw new BusinessException(string.Format(C.R("Setting_000754"), C.R("TASK_DISPATCH_RULE_NAME")));
            }
        }

        /// <summary>
        /// A rule line needs its parent rule id and a dispatch strategy.
        /// </summary>
        private static void CheckRequire(TaskDispatchRuleDetailEditDTO data)
        {
            if (string.IsNullOrWhiteSpace(data.TASK_DISPATCH_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("Setting_000754"), C.R("TASK_DISPATCH_RULE_ID")));
            }

            if (string.IsNullOrWhiteSpace(data.TASK_DISPATCH_STRATEGY))
            {
                throw new BusinessException(string.Format(C.R("Setting_000754"), C.R("TASK_DISPATCH_STRATEGY")));
            }
        }

        /// <summary>
        /// Public so callers can run Init followed by CheckExist themselves; it reads only the
        /// shared rule field.
        /// </summary>
        public void CheckExist()
        {
            if (rule == null)
            {
                throw new BusinessException(C.R("任务调度规则") + C.R("NO_DATA_DETAIL"));
            }
        }

        /// <summary>
        /// The opposite test to CheckExist: Create requires that Init found no rule under the new
        /// id.
        /// </summary>
        private void CheckAlreadyExist()
        {
            if (rule != null)
            {
                throw new BusinessException(C.R("任务调度规则") + "[" + rule.TASK_DISPATCH_RULE_ID + "]" + C.R("已存在"));
            }
        }

        private void CheckExistDetail()
        {
            if (detail == null)
            {
                throw new BusinessException(C.R("NO_DATA_DETAIL"));
            }
        }

        public task_dispatch_rule_detail_sort GetDetailSort(string guId)
        {
            return repo.GetByID<task_dispatch_rule_detail_sort>(guId);
        }

        /// <summary>
        /// The sort rows of one rule line, in execution order.
        /// </summary>
        public List<task_dispatch_rule_detail_sort> GetDetailSort(string id, decimal lineId)
        {
            // Ordered by EXECUTE_SEQ_NO so that DetailSortConvertField can fill its slots by
            // position.
            return repo.GetQueryableByQuery<task_dispatch_rule_detail_sort>(s => s.TASK_DISPATCH_RULE_ID == id && s.LINE_ID == lineId, true)
                .OrderBy(s => s.EXECUTE_SEQ_NO).ToList();
        }

        public task_dispatch_rule_detail GetDetail(string id, decimal lineId)
        {
            // Finds a line by rule id and LINE_ID, for callers that carry a line number instead of
            // a GUID.
            return repo.Get<task_dispatch_rule_detail>(a => a.TASK_DISPATCH_RULE_ID == id && a.LINE_ID == lineId);
        }

        /// <summary>
        /// The highest SORT_LINE_ID of the current rule line's sort rows, 0 when it has none.
        /// </summary>
        private decimal GetDetailDefaultMaxLineId()
        {
            // Needs both rule and detail to be set, either through Init and GetDetail or through
            // BuildTemporaryData; the filter reads their ids directly.
            return repo.GetQueryableByQuery<task_dispatch_rule_detail_sort>(s => s.TASK_DISPATCH_RULE_ID == rule.TASK_DISPATCH_RULE_ID && s.LINE_ID == detail.LINE_ID, false)
                      .OrderByDescending(s => s.SORT_LINE_ID)
                      .Select(s => s.SORT_LINE_ID)
                      .FirstOrDefault();
        }

        /// <summary>
        /// Filtering and paging come entirely from the SearchParameters passed in; no rule state is
        /// read or changed.
        /// </summary>
        public List<task_dispatch_rule> Search(SearchParameters search)
        {
            return repo.GetByPage<task_dispatch_rule>(search).ToList();
        }

        public task_dispatch_rule Get(string id)
        {
            return repo.GetByID<task_dispatch_rule>(id);
        }

        public List<task_dispatch_rule_detail> SearchDetail(SearchParameters search)
        {
            return repo.GetByPage<task_dispatch_rule_detail>(search).ToList();
        }
        public List<task_dispatch_rule_detail_sort> SearchDetailSort(SearchParameters search)
        {
            return repo.GetByPage<task_dispatch_rule_detail_sort>(search).ToList();
        }

        public task_dispatch_rule_detail GetDetail(string guID)
        {
            return repo.GetByID<task_dispatch_rule_detail>(guID);
        }

        public List<task_dispatch_rule_detail> GetDetails(string id)
        {
            // Returns all lines of one rule by its id, without touching the shared detail field.
            return repo.GetByQuery<task_dispatch_rule_detail>(a => a.TASK_DISPATCH_RULE_ID == id, true, false);
        }
    }
}
