/*
 * Runs one inventory count plan. Init registers the plan id with the shared cache that every Plan
 * access reads, so it must come before Execute. Execute validates the plan, then expires it once
 * its expiry date is reached. Otherwise, when the period manager finds the period due, it closes
 * history counts, creates a count, links it to the plan and advances the run counter. Helpers
 * build the count DTO from the plan and its rule, and turn the plan's order constraint into
 * constraint lines.
 */
using AutoMapper;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Period;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.InvCount.Plan
{
    public partial class InvCountPlanProcessor
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWork;
        private ICacheInvCountPlanRelatedData relatedData;
        private IPeriodManager periodManager;
        private string invCountId;
        private InvCountPlanOptions options;

        private inv_count_plan Plan => relatedData.Get();

        private bool IsExpired
        {
            get
            {
                var now = DateTime.Now;
                // The expiry instant itself already counts as expired.
                return now >= Plan.EXPIRE_DATE;
            }
        }

        public void Init(string planId, InvCountPlanOptions options)
        {
            relatedData.Register(planId);
            this.options = options;
        }

        public void Execute()
        {
            // Validate throws a BusinessException for a missing, disabled or not yet effective
            // plan, so neither branch runs then.
            Validate();

            if (IsExpired)
            {
                ExpirePlan();
            }
            else
            {
                ExecPlan();
            }
        }

        private void Validate()
        {
            CheckExist();
            CheckIsEnabled();
            CheckIsEffectived();
        }

        private void ExecPlan()
        {
            // The period manager needs the plan's period setting before IsExecute and
            // UpdateExecDate are called.
            periodManager.Init(Plan.PERIOD_SETTING_ID);
            if (periodManager.IsExecute())
            {
                // When the period is not due nothing changes, the run counter included.
                CloseHistoryInvCount();
                CreateInvCount();
                UpdateExecDate();
                BindPlanInfo();
                SetCycleExecutedCount();
            }
        }

        private void SetCycleExecutedCount()
        {
            // Counts runs within a cycle and wraps after the last. Example: PLAN_EXEC_COUNT 3
            // gives 1, 2, 3, 1; a null ALREADY_EXEC_COUNT fails the comparison and becomes 1.
            if (Plan.ALREADY_EXEC_COUNT < Plan.PLAN_EXEC_COUNT)
            {
                Plan.ALREADY_EXEC_COUNT = Plan.ALREADY_EXEC_COUNT + 1;
            }
            else
            {
                Plan.ALREADY_EXEC_COUNT = 1;
            }
        }

        private void UpdateExecDate()
        {
            periodManager.UpdateExecDate(GetRequestDate());
        }

        private void BindPlanInfo()
        {
            var invCountModel = unitOfWork.Get<inv_count>(x => x.INVCOUNT_ID == invCountId);
            invCountModel.INV_COUNT_PLAN_ID = Plan.INV_COUNT_PLAN_ID;
            invCountModel.INV_COUNT_PLAN_NAME = Plan.INV_COUNT_PLAN_NAME;
        }


        private InvCountEditDTO GenerateInvCountEditDTO()
        {
            // Starts from a mapped copy of the plan: expiry is cleared, rule fields are copied,
            // then the record info is reset.
            var dto = Mapper.Map<InvCountEditDTO>(Plan);
            dto.INVCOUNT_REQUEST_DATE = GetRequestDate();
            dto.EXPIRE_DATE = null;
            BindRuleInfo(dto);
            dto.ResetRecordInfo();
            return dto;
        }

        private void BindRuleInfo(InvCountEditDTO invCountDTO)
        {
            // Without a matching rule, the DTO keeps the mapped values of these fields.
            var rule = repo.GetByID<inv_count_rule>(invCountDTO.INVCOUNT_RULE_ID);
            if (rule != null)
            {
                invCountDTO.INVCOUNT_MODE_SC = rule.INV_COUNT_MODE_SC;
                invCountDTO.IS_FREE_LOC = rule.IS_FREE_LOC;
                invCountDTO.IS_REC_COUNT = rule.IS_REC_COUNT;
                invCountDTO.IS_GEN_INBOUND = rule.IS_GEN_INBOUND;
                invCountDTO.IS_GEN_OUTBOUND = rule.IS_GEN_OUTBOUND;
            }
        }

        private List<InvCountConstraintDetailEditDTO> GenerateConstraints()
        {
            if (!string.IsNullOrEmpty(Plan.ORDER_CONSTRAINT_ID))
            {
                var constraints = repo.GetByQuery<constraints_detail>(n => n.CONSTRAINT_ID == Plan.ORDER_CONSTRAINT_ID, true, false);
                if (constraints.Any())
                {
                    // Line and sequence numbers both run 1, 2, 3 in query order. FILTER_TABLE
                    // falls back to the table field name when the table name is null, and a null
                    // group becomes empty.
                    int lineId = 1, seqNo = 1;
                    return constraints.Select(x => new InvCountConstraintDetailEditDTO()
                    {
                        GUID = Guid.NewGuid().ToString("N"),
                        LINE_ID = lineId++,
                        LOGIC = x.CONDITIONS,
                        FILTER_TABLE = x.TABLE_NAME_SC ?? x.TABLE_FIELD_NAME,
                        FILTER_FIELD = x.TABLE_FIELD,
                        OPERATOR = x.OPERATOR,
                        FILTER_VALUE = x.VALUE,
                        FILTER_GROUP = x.GROUP ?? string.Empty,
                        SEQ_NO = seqNo++,
                    }).ToList();
                }
            }
            // No constraint id, or no rows, yields an empty list, not null.
            return new List<InvCountConstraintDetailEditDTO>();
        }

        private DateTime GetRequestDate()
        {
            int timeRequirementDays = Plan.TIME_REQUIREMENT_DAYS ?? 0;
            // The request date is the last second of the day TIME_REQUIREMENT_DAYS days ahead.
            // Example: 2 days on day D gives 23:59:59 on day D + 2.
            return DateTime.Now.Date.AddDays(timeRequirementDays + 1).AddSeconds(-1);
        }

        private void CheckExist()
        {
            if (Plan == null)
            {
                throw new BusinessException(C.R("盘点计划不存在"));
            }
        }

        private void CheckIsEnabled()
        {
            if (Plan.STATUS != InvCountPlanStatus.ENABLED.Ordinal())
            {
                throw new BusinessException(C.R("盘点计划不是启用状态"));
            }
        }

        private void CheckIsEffectived()
        {
            var now = DateTime.Now;
            if ((now < Plan.EFFECTIVE_DATE))
            {
                throw new BusinessException(C.R("盘点计划未生效"));
            }
        }
    }
}
