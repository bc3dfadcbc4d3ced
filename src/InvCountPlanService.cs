/*
 * Creates, edits, deletes and moves through statuses inventory count plans (inv_count_plan) and
 * their per-status history rows (inv_count_plan_status). Every public write loads the plan into
 * the shared id and plan fields through Init and checks them with CheckExist or CheckAleadyExist
 * before it changes anything. The whole instance is therefore stateful, and any call that reads
 * plan needs an Init first. Writes queue inserts, updates and deletes, then finish with one
 * unitofWorkWrap.Commit, so a plan and its status rows are saved together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.CloudEx;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Extension;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.EFEx.Order;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Common.Implements;
using SCM.WMS7.Model.Models;
using Microsoft.EntityFrameworkCore;
using SCM.RoleManage.DTO;
using SCM.WMS7.Common.Utilities;
using SCM.WMS7.DTO.Enums;
using Quantum.FrameWorkCore.Ioc;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class InvCountPlanService : IInvCountPlanService
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public InvCountPlanService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitofWorkWrap = unitofWorkWrap;
            // The login user is captured once, at construction; UpdateStatus stamps UPDATED_BY
            // from it.
            this.user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            this.baseService = unity.Resolve<Quantum.FrameWorkCore.BaseClass.Service.BaseService>();
        }
        private DTO_LOGIN_USER_INFO user;
        private WHConfigQueryDTO whModel;
        private Quantum.FrameWorkCore.BaseClass.Service.BaseService baseService;
        /// <summary>
        /// Shared by Init, the Check methods and UpdateStatus; id is only used in error messages,
        /// and plan stays null when no row matched.
        /// </summary>
        private string id;
        /// <summary>
        /// Only ever reset to 0 by Init(string).
        /// </summary>
        private decimal lineId;
        private inv_count_plan plan;


        #region 查询/获取对象
        public List<v_inv_count_plan> Search(SearchParameters searchParameters)
        {
             return repo.GetByPage<v_inv_count_plan>(searchParameters).ToList();
        }
        public inv_count_plan Get(string id)
        {
            return repo.GetByID<inv_count_plan>(id);
        }
        #endregion

        #region 编辑
        /// <summary>
        /// A zero STATUS means none was given, so it becomes ProcessStatus.New; any other value is
        /// kept.
        /// </summary>
        private void SetDefault(InvCountPlanEditDTO entity)
        {
            if (entity.STATUS == 0)
            {
                entity.STATUS =ProcessStatus.New;
            }
            CommonMethod.ConvertNULL(entity, true);
        }

        /// <summary>
        /// Loads the plan by id; plan stays null when no row matches, and CheckExist or
        /// CheckAleadyExist then decides whether that is an error.
        /// </summary>
        public void Init(string id) {
            this.id = id;
            plan = Get(id);
            lineId = 0;
        }

        /// <summary>
        /// Takes an already loaded plan without a lookup and leaves lineId unchanged.
        /// </summary>
        public void Init(inv_count_plan plan)
        {
            this.id = plan.INV_COUNT_PLAN_ID;
            this.plan = plan;
        }
        public void Create(InvCountPlanEditDTO entity)
        {
            CheckRequired(entity);
            CheckValidate(entity);
            // Loads any existing plan with the same id, so CheckAleadyExist can refuse duplicates.
            Init(entity.INV_COUNT_PLAN_ID);
            CheckAleadyExist();
            // SetDefault must run before CreateStatus, because the status rows compare their code
            // against entity.STATUS; a STATUS still at 0 would match no code, and no row would get
            // an execute date.
            SetDefault(entity);
            CreateStatus(entity);
            
            // The mapped plan replaces the null one that Init loaded; it is inserted after the
            // status rows, and one Commit writes both.
            plan = WmsAutoMapper.Mapper.Map<InvCountPlanEditDTO, inv_count_plan>(entity); 
            baseService.AutoFillModelData(plan);
            unitofWorkWrap.Insert(plan);
            unitofWorkWrap.Commit();
        }
        /// <summary>
        /// 创建状态: one status row per step of the InvCountPlanStatus code list, in code order; the
        /// plan's own status is stamped as executed now.
        /// </summary>
        private void CreateStatus(InvCountPlanEditDTO entity)
        {
            // Each code key is parsed as an int and serves as both SEQ_NO and STATUS, so int.Parse
            // throws a FormatException on a non-numeric key. For example, a new plan gets one row
            // per code, and only the row whose key equals ProcessStatus.New gets DateTime.Now.
            var statuses = CommonMethod.GetSysCodeDictonary("InvCountPlanStatus", unity)
                .Select(s => new inv_count_plan_status
                {
                    INV_COUNT_PLAN_ID = entity.INV_COUNT_PLAN_ID,
                    SEQ_NO = int.Parse(s.Key),
                    STATUS = int.Parse(s.Key),
                    STATUS_NAME = s.Value,
                    EXECUTE_DATE = int.Parse(s.Key) == entity.STATUS ? DateTime.Now : (DateTime?)null
                })
                .OrderBy(s => s.SEQ_NO)
                .ToList();
            statuses.ForEach(s => baseService.AutoFillModelData(s));
            unitofWorkWrap.Insert(statuses);
        }
        public void Edit(InvCountPlanEditDTO entity)
        {
            CheckRequired(entity);
            CheckValidate(entity);
            Init(entity.INV_COUNT_PLAN_ID);
            CheckExist();
            SetDefault(entity);
            // Maps the DTO onto the loaded plan instance instead of creating a new one, so the
            // tracked entity is the one updated.
            WmsAutoMapper.Mapper.Map<InvCountPlanEditDTO, inv_count_plan>(entity, plan);
            baseService.AutoFillModelData(plan);
            repo.Update(plan);
            unitofWorkWrap.Commit();
        }
        public void Delete(string id)
        {
            Init(id);
            CheckExist();
            unitofWorkWrap.Delete(plan);
            // Removes every status row of the plan along with the plan itself.
            repo.BatchDelete<inv_count_plan_status>(c => c.INV_COUNT_PLAN_ID == id);
            unitofWorkWrap.Commit();
        }

        public void UpdateStatus(string planId, int status, bool forward)
        {
            Init(planId);
            CheckExist();
            UpdateStatus(status, forward);
        }
        /// <summary>
        /// Forward moves enforce New to Processing and Processing to Complete, and stamp the target
        /// status row with the current time. Backward moves enforce Processing to New and Complete
        /// to Processing, and clear the stamp of the row whose STATUS is the target plus 10. Any
        /// other target status passes without a check, and in every case the plan's STATUS is set
        /// to the target.
        /// </summary>
        private void UpdateStatus(int status, bool forward) {
            var curStatus = repo.GetByQuery<inv_count_plan_status>(q => q.INV_COUNT_PLAN_ID == plan.INV_COUNT_PLAN_ID && q.STATUS == status).FirstOrDefault();
            if (forward)
            {
                if (status == ProcessStatus.Processing && plan.STATUS != ProcessStatus.New)
                {
                    throw new Exception(plan.INV_COUNT_PLAN_ID + "," + C.R("BillingService_000006"));
                }
                if (status == ProcessStatus.Complete && plan.STATUS != ProcessStatus.Processing)
                {
                    throw new Exception(plan.INV_COUNT_PLAN_ID + "," + C.R("BillingService_000010"));
                }
                if (curStatus != null)
                {
                    curStatus.EXECUTE_DATE = DateTime.Now;
                }
            }
            else {
                if (status == ProcessStatus.New && plan.STATUS != ProcessStatus.Processing)
                {
                    throw new Exception(plan.INV_COUNT_PLAN_ID + "," + C.R("BillingService_000010"));
                }
                if (status == ProcessStatus.Processing && plan.STATUS != ProcessStatus.Complete)
                {
                    throw new Exception(plan.INV_COUNT_PLAN_ID + "," + C.R("BillingService_000011"));
                }
                // In the backward case this replaces the row found above, so the target's own row
                // is left untouched.
                curStatus = repo.GetByQuery<inv_count_plan_status>(q => q.INV_COUNT_PLAN_ID == plan.INV_COUNT_PLAN_ID && q.STATUS == status + 10).FirstOrDefault();
                if(curStatus!=null){
                    curStatus.EXECUTE_DATE = null;
                }
            }
            plan.STATUS = status;
            plan.UPDATED_BY = user.UserID;
            plan.UPDATED_DATE = DateTime.Now;
            repo.Update(plan);
            // No status row may exist for the code, so the fill runs only when one was found; the
            // plan is updated either way.
            if (curStatus != null)
            {
                baseService.AutoFillModelData(curStatus);
            }
            unitofWorkWrap.Commit();
        }

        /// <summary>
        /// Uses the plan from the last Init, with no lookup of its own. It moves the plan forward
        /// to Expired only once the current time has reached EXPIRE_DATE; a null EXPIRE_DATE
        /// compares false, so nothing happens.
        /// </summary>
        public void Expire()
        {
            CheckExist();
            if (DateTime.Now >= plan.EXPIRE_DATE)
            {
                UpdateStatus(InvCountPlanStatus.Expired.Ordinal(), true);
            }
        }
        #endregion

        #region 校验
        private void CheckRequired(InvCountPlanEditDTO entity) {
            if (string.IsNullOrEmpty(entity.INV_COUNT_PLAN_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("INV_COUNT_PLAN_ID")));
            }
        }
           private void CheckValidate(InvCountPlanEditDTO entity)
        {
            // The check is skipped when either date is null. Equal timestamps are rejected as
            // well, because the expire date must be strictly later than the effective date.
            if (entity.EXPIRE_DATE.HasValue && entity.EFFECTIVE_DATE.HasValue && entity.EXPIRE_DATE.Value <= entity.EFFECTIVE_DATE.Value)
            {
                throw new BusinessException(string.Format(C.R("{0}不能大于{1}"), C.R("EFFECTIVE_DATE"), C.R("EXPIRE_DATE")));
            }
        }
        private void CheckExist()
        {
            if (plan == null)
            { 
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("INV_COUNT_PLAN_ID"), id));
            }
        }
        private void CheckAleadyExist()
        {
            if (plan != null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("INV_COUNT_PLAN_ID"), id));
            }
        }
        #endregion
    }
}
