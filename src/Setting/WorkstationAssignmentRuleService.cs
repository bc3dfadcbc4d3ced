/*
 * Reads and writes workstation assignment rules, their numbered lines and each line's sort rows
 * through the repository and the shared unit of work. Init loads a rule by id into the ruleId and
 * rule fields, which CheckExist and MaxLineId read afterwards, so Init must run first. Create,
 * Edit, Delete and CreateDetail call it; the line and sort methods that take ids directly do not.
 * Each write queues its change and then calls Commit itself. GenerateDetailSort splits a line's
 * two sort settings into rows, CreateDetailSort saves one row, and DetailSortConvertField rebuilds
 * the settings from the saved rows.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Setting
{
    /// <summary>
    /// 工作站分配规则: the rule, its lines and each line's sort rows. Changes go through the
    /// request's unit of work; WorkstationAssignmentRuleAppService holds the commit back and commits
    /// a line together with its constraints and sort rows.
    /// </summary>
    public class WorkstationAssignmentRuleService : IWorkstationAssignmentRuleService
    {
        private readonly IWmsWorkContext unity;
        private readonly CrudRepositoryBase repo;
        private readonly UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        /// <summary>
        /// Set only by Init and kept between calls, so CheckExist's message and MaxLineId refer to
        /// the rule last passed to Init.
        /// </summary>
        private string ruleId;
        /// <summary>
        /// The rule Init loaded, null when none exists; Create requires null here, while Edit,
        /// Delete and CreateDetail require a rule.
        /// </summary>
        private workstation_assignment_rule rule;

        public WorkstationAssignmentRuleService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        /// <summary>
        /// The highest LINE_ID of the rule set by Init, 0 when it has no lines.
        /// </summary>
        public decimal MaxLineId => GetDetails(ruleId).Select(n => n.LINE_ID).DefaultIfEmpty(0).Max();

        /// <summary>
        /// Sets both fields together, so after Init rule always belongs to ruleId; a null result
        /// from Get is what Create and CheckExist treat as "no such rule".
        /// </summary>
        public void Init(string ruleId)
        {
            this.ruleId = ruleId;
            rule = Get(ruleId);
        }

        public List<workstation_assignment_rule> Search(SearchParameters searchParameters)
        {
            return repo.GetByPage<workstation_assignment_rule>(searchParameters).ToList();
        }

        public List<workstation_assignment_rule_detail> SearchDetail(SearchParameters searchParameters)
        {
            return repo.GetByPage<workstation_assignment_rule_detail>(searchParameters).ToList();
        }

        public workstation_assignment_rule Get(string id)
        {
            return repo.GetByID<workstation_assignment_rule>(id);
        }

        public List<workstation_assignment_rule_detail> GetDetails(string id)
        {
            // All lines of one rule, in no set order; MaxLineId and DeleteDetails both build on
            // this list.
            return repo.GetByQuery<workstation_assignment_rule_detail>(n => n.WS_ASSIGNMENT_RULE_ID == id);
        }

        public workstation_assignment_rule_detail GetDetail(string id, decimal lineId)
        {
            // The two conditions form the table's primary key, so at most one line can match.
            return repo.Get<workstation_assignment_rule_detail>(n => n.WS_ASSIGNMENT_RULE_ID == id && n.LINE_ID == lineId);
        }

        public void Create(WorkstationAssignmentRuleEditDTO entity)
        {
            // The id is checked before Init, so an empty id is rejected by CheckEmty instead of
            // being looked up.
            CommonMethod.CheckEmty(entity.WS_ASSIGNMENT_RULE_ID, "WS_ASSIGNMENT_RULE_ID");
            Init(entity.WS_ASSIGNMENT_RULE_ID);
            // A rule found by Init means the id is taken, so nothing is inserted.
            if (rule != null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("WS_ASSIGNMENT_RULE_ID"), ruleId));
            }
            // From here the rule field holds the new entity, so the service's state points at the
            // rule just created.
            rule = WmsAutoMapper.Mapper.Map<WorkstationAssignmentRuleEditDTO, workstation_assignment_rule>(entity);
            CommonMethod.AutoFillModelData(rule, unity);
            unitOfWorkWrap.Insert(rule);
            unitOfWorkWrap.Commit();
        }

        public void Edit(WorkstationAssignmentRuleEditDTO entity)
        {
            Init(entity.WS_ASSIGNMENT_RULE_ID);
            // An unknown id throws before any mapping, so no partial update is queued.
            CheckExist();
            WmsAutoMapper.Mapper.Map(entity, rule);
            CommonMethod.AutoFillModelData(rule, unity, autoCreated: false);
            unitOfWorkWrap.Update(rule);
            unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// Only the rule row; its lines go through DeleteDetails.
        /// </summary>
        public void Delete(string id)
        {
            Init(id);
            CheckExist();
            unitOfWorkWrap.Delete(rule);
            unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// Adds a line to the rule as its next LINE_ID and returns that LINE_ID.
        /// </summary>
        public decimal CreateDetail(WorkstationAssignmentRuleDetailEditDTO detailEntity)
        {
            Init(detailEntity.WS_ASSIGNMENT_RULE_ID);
            // CheckExist makes adding a line to an unknown rule throw, and the Init before it sets
            // the ruleId that MaxLineId reads.
            CheckExist();
            var detail = WmsAutoMapper.Mapper.Map<WorkstationAssignmentRuleDetailEditDTO, workstation_assignment_rule_detail>(detailEntity);
            detail.LINE_ID = MaxLineId + 1;
            CommonMethod.AutoFillModelData(detail, unity);
            unitOfWorkWrap.Insert(detail);
            unitOfWorkWrap.Commit();
            // Returned so the caller can give the line's sort rows this LINE_ID.
            return detail.LINE_ID;
        }

        public void EditDetail(WorkstationAssignmentRuleDetailEditDTO detailEntity)
        {
            // Found by the DTO's own rule id and LINE_ID without Init, so mapping the DTO over the
            // line leaves its key as it was. A missing line throws in GetDetailExist.
            var detail = GetDetailExist(detailEntity.WS_ASSIGNMENT_RULE_ID, detailEntity.LINE_ID);
            WmsAutoMapper.Mapper.Map(detailEntity, detail);
            CommonMethod.AutoFillModelData(detail, unity, autoCreated: false);
            unitOfWorkWrap.Update(detail);
            unitOfWorkWrap.Commit();
        }

        public void DeleteDetails(string id)
        {
            // Removes every line GetDetails finds in a single commit, and this method makes no
            // existence check of its own.
            unitOfWorkWrap.Delete(GetDetails(id));
            unitOfWorkWrap.Commit();
        }

        public void DeleteDetail(string id, decimal lineId)
        {
            // Unlike DeleteSort, a missing line throws through GetDetailExist instead of being
            // skipped.
            unitOfWorkWrap.Delete(GetDetailExist(id, lineId));
            unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// Turns the line's two sort settings (field and direction) into sort rows, EXECUTE_SEQ_NO
        /// following the slot, as TaskDispatchRuleService does for its rules. The caller sets their
        /// LINE_ID.
        /// </summary>
        public List<WorkstationAssignmentRuleSortEditDTO> GenerateDetailSort(WorkstationAssignmentRuleDetailEditDTO data)
        {
            var result = new List<WorkstationAssignmentRuleSortEditDTO>();
            // Each slot is used only when its field is non-empty. A blank SORT_FIELD1 with
            // SORT_FIELD2 set gives one row with EXECUTE_SEQ_NO 2, and both blank gives an empty
            // list.
            if (!string.IsNullOrEmpty(data.SORT_FIELD1))
            {
                result.Add(new WorkstationAssignmentRuleSortEditDTO
                {
                    WS_ASSIGNMENT_RULE_ID = data.WS_ASSIGNMENT_RULE_ID,
                    FIELD = data.SORT_FIELD1,
                    EXECUTE_SEQ_NO = 1,
                    SORT_SC = data.SORT_SC1
                });
            }
            if (!string.IsNullOrEmpty(data.SORT_FIELD2))
            {
                result.Add(new WorkstationAssignmentRuleSortEditDTO
                {
                    WS_ASSIGNMENT_RULE_ID = data.WS_ASSIGNMENT_RULE_ID,
                    FIELD = data.SORT_FIELD2,
                    EXECUTE_SEQ_NO = 2,
                    SORT_SC = data.SORT_SC2
                });
            }
            return result;
        }

        public void CreateDetailSort(WorkstationAssignmentRuleSortEditDTO data)
        {
            var sort = WmsAutoMapper.Mapper.Map<WorkstationAssignmentRuleSortEditDTO, workstation_assignment_rule_sort>(data);
            // The key comes from CommonMethod.GenerateGUID rather than from the DTO. No existing
            // rows of the line are looked up or removed here.
            sort.GUID = CommonMethod.GenerateGUID();
            CommonMethod.AutoFillModelData(sort, unity);
            unitOfWorkWrap.Insert(sort);
            unitOfWorkWrap.Commit();
        }

        public void DeleteSort(string guId)
        {
            var sort = repo.GetByID<workstation_assignment_rule_sort>(guId);
            // A GUID with no row simply returns, so deleting a sort row twice is not an error.
            if (sort == null)
            {
                return;
            }
            unitOfWorkWrap.Delete(sort);
            unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// The sort rows of one rule line, in execution order.
        /// </summary>
        public List<workstation_assignment_rule_sort> GetDetailSort(string id, decimal lineId)
        {
            return repo.GetQueryableByQuery<workstation_assignment_rule_sort>(n => n.WS_ASSIGNMENT_RULE_ID == id && n.LINE_ID == lineId)
                .OrderBy(n => n.EXECUTE_SEQ_NO).ToList();
        }

        /// <summary>
        /// The first two sort rows of the line back as the line's sort settings.
        /// </summary>
        public WorkstationAssignmentRuleDetailEditDTO DetailSortConvertField(string taskSchedulerRuleId, decimal lineId)
        {
            // Slots follow row position, not EXECUTE_SEQ_NO. A line saved with only SORT_FIELD2
            // has one row, numbered 2, which comes back as SORT_FIELD1 and SORT_SC1, and the
            // second pair stays null. Rows past the second are ignored, and only the four sort
            // properties are set on the returned DTO.
            var sorts = GetDetailSort(taskSchedulerRuleId, lineId).Take(2).ToList();
            return new WorkstationAssignmentRuleDetailEditDTO
            {
                SORT_FIELD1 = sorts.FirstOrDefault()?.FIELD,
                SORT_SC1 = sorts.FirstOrDefault()?.SORT_SC,
                SORT_FIELD2 = sorts.ElementAtOrDefault(1)?.FIELD,
                SORT_SC2 = sorts.ElementAtOrDefault(1)?.SORT_SC
            };
        }

        /// <summary>
        /// Reads the rule field, so it reports on whatever Init loaded last; every caller runs Init
        /// immediately before it.
        /// </summary>
        private void CheckExist()
        {
            if (rule == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("WS_ASSIGNMENT_RULE_ID"), ruleId));
            }
        }

        /// <summary>
        /// Looks a line up by rule id and LINE_ID and throws a BusinessException naming both when
        /// absent. EditDetail and DeleteDetail use it instead of Init.
        /// </summary>
        private workstation_assignment_rule_detail GetDetailExist(string id, decimal lineId)
        {
            var detail = GetDetail(id, lineId);
            if (detail == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]不存在或已删除"), C.R("WS_ASSIGNMENT_RULE_ID"), id, C.R("LINE_ID"), lineId));
            }
            return detail;
        }
    }
}
