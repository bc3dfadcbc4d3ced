/*
 * Runs one scheduled inventory count plan. Init must be called first, because it registers the
 * plan id that the cached Plan property reads. Execute then checks that the plan exists, is
 * enabled and has started. An expired plan is handed to the plan service to be expired. Otherwise
 * the period manager decides whether this is an execution day; if it is, the previous count is
 * closed for the maintain strategy, a new count and its first details are built from the plan,
 * rule and constraints, and the plan's execution date and counter are moved forward.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Period;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using System;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Inv;
using System.Collections.Generic;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.InvCount.Plan.Filter;

namespace SCM.WMS7.Service.Common.InvCount.Plan
{
    public partial class InvCountPlanProcessor
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private ICacheInvCountPlanRelatedData relatedData;
        private IPeriodManager periodManager;

        private string invCountId;
        private InvCountPlanOptions options;

        public InvCountPlanProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            relatedData = unity.Resolve<ICacheInvCountPlanRelatedData>();
            periodManager = unity.Resolve<IPeriodManager>();
        }

        /// <summary>
        /// Read again from the related-data cache on each access. Every step below depends on the
        /// id registered in Init.
        /// </summary>
        private inv_count_plan Plan => relatedData.Get();

        /// <summary>
        /// Compared with the current local time, so a plan expires at the exact moment EXPIRE_DATE
        /// is reached.
        /// </summary>
        private bool IsExpired => DateTime.Now >= Plan.EXPIRE_DATE;

        public void Init(string planId, InvCountPlanOptions options)
        {
            relatedData.Register(planId);
            this.options = options;
        }

        /// <summary>
        /// Validate has to come before IsExpired, because IsExpired dereferences Plan, and
        /// CheckExist is what rejects a missing plan.
        /// </summary>
        public void Execute()
        {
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

        private void ExpirePlan()
        {
            var planSerivce = unity.Resolve<IInvCountPlanService>();
            planSerivce.Init(Plan);
            planSerivce.Expire();
        }

        /// <summary>
        /// The order matters: BindPlanInfo looks up the count by the invCountId that CreateInvCount
        /// stores. Nothing happens when the period manager says this is not an execution point.
        /// </summary>
        private void ExecPlan()
        {
            periodManager.Init(Plan.PERIOD_SETTING_ID);
            if (periodManager.IsExecute())
            {
                CloseHistoryInvCount(); // 关闭该计划历史盘点单  
                CreateInvCount();
                UpdateExecDate();
                BindPlanInfo();
                SetCycleExecutedCount();
            }
        }

        /// <summary>
        /// Only the newest count for this plan, by CREATED_DATE, is closed. If the plan has never
        /// produced a count, nothing is done.
        /// </summary>
        private void CloseHistoryInvCount()
        {
            if (Plan.CYCLE_STRATEGY != InvCountCycleStrategy.maintain.OrdinalCode())
            {
                return;
            }

            Inv.InvCountServiceNew invCountService;
            var lastInvCount = repo.GetQueryableByQuery<inv_count>(x => x.INV_COUNT_PLAN_ID == Plan.INV_COUNT_PLAN_ID, false).OrderByDescending(x => x.CREATED_DATE).FirstOrDefault();
            if (lastInvCount != null)
            {
                invCountService = unity.Resolve<Inv.InvCountServiceNew>();
                invCountService.SetParam(lastInvCount.INVCOUNT_ID);
                invCountService.Close();
            }
        }

        /// <summary>
        /// The counter cycles from 1 up to PLAN_EXEC_COUNT. With PLAN 3: 1→2, 2→3, 3→1. A null
        /// value on either side also resets it to 1.
        /// </summary>
        private void SetCycleExecutedCount()
        {
            if ((Plan.ALREADY_EXEC_COUNT < Plan.PLAN_EXEC_COUNT) && Plan.ALREADY_EXEC_COUNT != null && Plan.PLAN_EXEC_COUNT != null)
            {
                Plan.ALREADY_EXEC_COUNT = Plan.ALREADY_EXEC_COUNT + 1;
            }
            else
            {
                Plan.ALREADY_EXEC_COUNT = 1;
            }
        }

        /// <summary>
        /// SaveInvCount has to run before GenFirstCountDetail, which builds the detail rows for the
        /// count id just saved. Those rows are narrowed by the filter from DataFilter.
        /// </summary>
        private void CreateInvCount()
        {
            var invInfoService = unity.Resolve<InvInfoService>();
            invInfoService.EnableNewUnitWork = true;

            var invCountDTO = GenerateInvCountEditDTO();
            var constraints = GenerateConstraints();
            invInfoService.SaveInvCount(invCountDTO, constraints);
            invInfoService.GenFirstCountDetail(invCountDTO.INVCOUNT_ID, invCountDTO.OWNER_ID, null, null, null, false, null, DataFilter());

            invCountId = invCountDTO.INVCOUNT_ID;
        }

        /// <summary>
        /// The filter receives the options given to Init, so the plan's filtering choices carry
        /// over into detail generation.
        /// </summary>
        private IDataFilter<inv_count_detail> DataFilter()
        {
            var filterProcessor = unity.Resolve<FilterProcessor>();
            filterProcessor.SetOptions(options);
            return filterProcessor;
        }

        private void UpdateExecDate()
        {
            periodManager.UpdateExecDate(GetRequestDate());
        }

        private void BindPlanInfo()
        {
            var invCount = unitOfWork.Get<inv_count>(x => x.INVCOUNT_ID == invCountId);
            invCount.INV_COUNT_PLAN_ID = Plan.INV_COUNT_PLAN_ID;
            invCount.INV_COUNT_PLAN_NAME = Plan.INV_COUNT_PLAN_NAME;
        }

        /// <summary>
        /// The plan is mapped field by field into a new count. The expiry date is then cleared, so
        /// the count does not inherit the plan's own expiry.
        /// </summary>
        private InvCountEditDTO GenerateInvCountEditDTO()
        {
            var invCount = WmsAutoMapper.Mapper.Map<InvCountEditDTO>(Plan);
            invCount.INVCOUNT_REQUEST_DATE = GetRequestDate();
            invCount.EXPIRE_DATE = null;
            BindRuleInfo(invCount); // 盘点单绑定规则方式

            invCount.ResetRecordInfo();
            return invCount;
        }


        /// <summary>
        /// Mode and generation flags come from the linked rule. If the rule is not found, the
        /// values mapped from the plan are kept.
        /// </summary>
        private void BindRuleInfo(InvCountEditDTO invCountDTO)
        {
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

        /// <summary>
        /// Copies the plan's order constraint rows into count constraints. LINE_ID and SEQ_NO both
        /// run 1, 2, 3… in row order, because ToList runs the projection immediately. A missing
        /// TABLE_NAME_SC falls back to TABLE_FIELD_NAME, and a null GROUP becomes empty.
        /// </summary>
        private List<InvCountConstraintDetailEditDTO> GenerateConstraints()
        {
            if (!string.IsNullOrEmpty(Plan.ORDER_CONSTRAINT_ID))
            {
                var invCountConstraintDetailEditDTO = repo.GetByQuery<constraints_detail>(n => n.CONSTRAINT_ID == Plan.ORDER_CONSTRAINT_ID);
                if (invCountConstraintDetailEditDTO.Any())
                {
                    int lineId = 1;
                    int seqNo = 1;
                    return invCountConstraintDetailEditDTO.Select(x => new InvCountConstraintDetailEditDTO()
                    {
                        GUID = Guid.NewGuid().ToString("N"),
                        LINE_ID = lineId++,
                        LOGIC = x.CONDITIONS,
                        FILTER_TABLE = x.TABLE_NAME_SC ?? x.TABLE_FIELD_NAME,
                        FILTER_FIELD = x.TABLE_FIELD,
                        OPERATOR = x.OPERATOR,
                        FILTER_VALUE = x.VALUE,
                        FILTER_GROUP = x.GROUP ?? string.Empty,
                        SEQ_NO = seqNo++
                    }).ToList();
                }
            }

            // Reached when the plan has no constraint id or that id matches no rows.
            return new List<InvCountConstraintDetailEditDTO>();
        }

        /// <summary>
        /// Gives the last second of the day TIME_REQUIREMENT_DAYS after today. With a value of 2,
        /// that is today 00:00 plus 3 days minus 1 second, so 23:59:59 two days from now. A null
        /// value gives the end of today.
        /// </summary>
        private DateTime GetRequestDate()
        {
            int days = Plan.TIME_REQUIREMENT_DAYS ?? 0;
            return DateTime.Now.Date.AddDays(days + 1).AddSeconds(-1);
        }

        /// <summary>
        /// 检查对象是否存在
        /// </summary>
        private void CheckExist()
        {
            // Must run first, since the other two checks read fields of Plan.
            if (Plan == null)
            {
                throw new BusinessException(C.R("盘点计划不存在"));
            }
        }

        /// <summary>
        /// 检查对象是否启用
        /// </summary>
        private void CheckIsEnabled()
        {
            if (Plan.STATUS != InvCountPlanStatus.Enabled.Ordinal())
            {
                throw new BusinessException(C.R("盘点计划不是启用状态"));
            }
        }

        /// <summary>
        /// 检查对象是否到生效日期
        /// </summary>
        private void CheckIsEffectived()
        {
            if (DateTime.Now < Plan.EFFECTIVE_DATE)
            {
                throw new BusinessException(C.R("盘点计划未生效"));
            }
        }
    }
}
