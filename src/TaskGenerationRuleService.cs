/*
 * Provides create, read, update and delete operations for task generation rules, which form a
 * three-level hierarchy: a rule, its details, and the execution entries under each detail. Each
 * public write method follows the same sequence. It validates the required DTO fields, then loads
 * the parent or target entity into an instance field through an Init method, then checks that
 * entity's existence, then fills defaults, maps the DTO with AutoMapper, fills common fields
 * through the base service, and commits the unit of work. Because the loaded entities and keys
 * live in fields, calls on one instance share and overwrite that state.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.TMS7.Model.DTO.Edit;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public class TaskGenerationRuleService : ITaskGenerationRuleService
    {
        IWmsWorkContext unity;
        CrudRepositoryBase repo;
        UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;
        BaseService fillService;

        /// <summary>
        /// Keys passed to the last Init, InitDetail and InitDetailExe calls. They are kept so the
        /// existence checks can name the missing key in their error messages.
        /// </summary>
        string id;
        string guid;
        string defaultGuid;
        string exeGuid;
        /// <summary>
        /// Entities loaded by the Init methods, or freshly mapped during creation. The Check
        /// methods and the line-id generators read these fields instead of taking parameters, so
        /// the matching Init method must run before them.
        /// </summary>
        task_generate_rule master;
        task_generate_rule_detail detail;
        task_generate_detail_excute detailExe;
        IDataDefaultRuleService defaultRuleService;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public TaskGenerationRuleService(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            fillService = unity.Resolve<BaseService>();
            defaultRuleService = unity.Resolve<IDataDefaultRuleService>();
        }

        /// <summary>
        /// Returns one page of rules as filtered by the dynamic search parameters, materialized
        /// into a list.
        /// </summary>
        public List<task_generate_rule> Search(SearchParameters searchParameters)
        {
            var key = repo.GetByPage<task_generate_rule>(searchParameters, "", false);

            return key.ToList();
        }

        public List<task_generate_rule_detail> SearchDetail(SearchParameters searchParameters)
        {
            var key = repo.GetByPage<task_generate_rule_detail>(searchParameters, "", false);

            return key.ToList();
        }

        public List<task_generate_detail_excute> SearchDetailExe(SearchParameters searchParameters)
        {
            var key = repo.GetByPage<task_generate_detail_excute>(searchParameters, "", false);

            return key.ToList();
        }

        public task_generate_rule Get(string id)
        {
            return repo.GetByID<task_generate_rule>(id);
        }

        public List<task_generate_rule_detail> GetDetails(string id)
        {
            // Returns every detail row belonging to a rule. CheckEquipmentExist and DeleteDetails
            // also rely on this.
            return repo.GetByQuery<task_generate_rule_detail>(n => n.TASK_GENERATION_RULE_ID == id, true, false);
        }

        public task_generate_rule_detail GetDetail(string guid)
        {
            return repo.GetByID<task_generate_rule_detail>(guid);
        }


        /// <summary>
        /// Returns execution entries by rule id across all details, whereas GetDetailExes filters
        /// by the single detail that owns them.
        /// </summary>
        public List<task_generate_detail_excute> GetRuleDetailExes(string id)
        {
            return repo.GetByQuery<task_generate_detail_excute>(n => n.TASK_GENERATION_RULE_ID == id, true, false);
        }

        public List<task_generate_detail_excute> GetDetailExes(string guid)
        {
            return repo.GetByQuery<task_generate_detail_excute>(n => n.PARENT_GUID == guid, true, false);
        }

        public task_generate_detail_excute GetDetailExe(string guid)
        {
            return repo.GetByID<task_generate_detail_excute>(guid);
        }

        private decimal? GetDetailMaxLineId()
        {
            // Finds the highest LINE_ID among the current master rule's details. FirstOrDefault
            // yields null when the rule has no details yet.
            var key = repo.GetQueryableByQuery<task_generate_rule_detail>(n => n.TASK_GENERATION_RULE_ID == master.TASK_GENERATION_RULE_ID, false).OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();

            return key;
        }

        private decimal? GetDetailExeMaxLineId()
        {
            // Scopes the highest LINE_ID to the current detail, matching both its rule id and its
            // GUID as PARENT_GUID. Execution line numbers therefore restart for each detail.
            var key = repo.GetQueryableByQuery<task_generate_detail_excute>(n => n.TASK_GENERATION_RULE_ID == detail.TASK_GENERATION_RULE_ID && n.PARENT_GUID == detail.GUID, false).OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();

            return key;
        }

        private void SetDefaultSettingId(TaskGenerateRuleDetailEditDTO entityDetail)
        {
            // Builds the detail's default-rule id from the "TGR" prefix, the rule id and the line
            // number. LINE_ID must already be assigned before this call.
            var key = defaultRuleService.GenerateDefaultRuleId("TGR", entityDetail.TASK_GENERATION_RULE_ID, Convert.ToInt32(entityDetail.LINE_ID));
            entityDetail.DATA_DEFAULT_RULE_ID = key;
        }

        private void SetDefault(TaskGenerateRuleEditDTO entity)
        {
            // An active flag left null or empty becomes "N", so a rule saved without the flag
            // starts inactive.
            if (string.IsNullOrEmpty(entity.IS_ACTIVE))
            {
                entity.IS_ACTIVE = "N";
            }
        }

        private void SetDetailDefault(TaskGenerateRuleDetailEditDTO entityDetail)
        {
            // A missing priority is stored as zero rather than null.
            if (entityDetail.PRIORITY == null)
            {
                entityDetail.PRIORITY = decimal.Zero;
            }
        }

        /// <summary>
        /// Loads the rule by id into master. master becomes null when no row matches, which
        /// CheckExist and CheckAleadyExist then test.
        /// </summary>
        public void Init(string id)
        {
            this.id = id;
            this.master = this.Get(id);
        }

        private void InitDetail(string guid)
        {
            this.guid = guid;
            this.detail = this.GetDetail(guid);
        }

        private void InitDetailExe(string guid)
        {
            this.exeGuid = guid;
            this.detailExe = this.GetDetailExe(guid);
        }

        private decimal GenerateDetailMaxLineId()
        {
            return this.GetDetailMaxLineId().GetValueOrDefault() + 1;
        }

        private decimal GenerateDetailExeMaxLineId()
        {
            return this.GetDetailExeMaxLineId().GetValueOrDefault() + 1;
        }

        public string Create(TaskGenerateRuleEditDTO entity)
        {
            // Init loads any rule with the same id so CheckAleadyExist can reject duplicates.
            // master is then replaced by the newly mapped entity before insertion.
            CheckReqired(entity);
            this.Init(entity.TASK_GENERATION_RULE_ID);
            CheckAleadyExist();
            SetDefault(entity);
            this.master = WmsAutoMapper.Mapper.Map<TaskGenerateRuleEditDTO, task_generate_rule>(entity);
            fillService.AutoFillModelData(master);
            unitofWorkWrap.Insert(master);
            unitofWorkWrap.Commit();

            return master.TASK_GENERATION_RULE_ID;
        }

        public void Edit(TaskGenerateRuleEditDTO entity)
        {
            this.CheckReqired(entity);
            this.Init(entity.TASK_GENERATION_RULE_ID);
            this.CheckExist();
            SetDefault(entity);
            // Maps the DTO onto the already-loaded entity instead of creating a new one, so the
            // update applies to the row found by Init.
            WmsAutoMapper.Mapper.Map(entity, master);
            fillService.AutoFillModelData(master);

            repo.Update<task_generate_rule>(master);
            unitofWorkWrap.Commit();
        }

        public void Delete(string id)
        {
            Init(id);

            CheckExist();

            // Deletion is refused while any mining row or entry-location mapping still references
            // this rule id.
            CheckRuleUsed(id);

            unitofWorkWrap.Delete(master);
            unitofWorkWrap.Commit();
        }

        public string CreateDetail(TaskGenerateRuleDetailEditDTO entityDetail)
        {
            //基本字段验证
            this.CheckReqired(entityDetail);

            this.Init(entityDetail.TASK_GENERATION_RULE_ID);
            //基本数据逻辑验证
            this.CheckExist();
            // Only one detail per DEVICE_TYPE is allowed within a rule. The comparison is exact
            // string equality against the rule's existing details.
            this.CheckEquipmentExist(entityDetail);

            //业务数据赋值处理
            entityDetail.GUID = CommonMethod.GenerateGUID();
            // The line number is assigned before SetDefaultSettingId runs, because the
            // default-rule id is derived from it.
            entityDetail.LINE_ID = this.GenerateDetailMaxLineId();
            this.SetDefaultSettingId(entityDetail);
            this.SetDetailDefault(entityDetail);

            //AutoMapper自动转换
            this.detail = WmsAutoMapper.Mapper.Map<TaskGenerateRuleDetailEditDTO, task_generate_rule_detail>(entityDetail);
            //基本字段赋值
            fillService.AutoFillModelData(detail);

            //插入数据库
            repo.Insert<task_generate_rule_detail>(detail);

            unitofWorkWrap.Commit();

            return detail.GUID;
        }

        public void EditDetail(TaskGenerateRuleDetailEditDTO entityDetail)
        {
            //基本字段验证
            this.CheckReqired(entityDetail);

            Init(entityDetail.TASK_GENERATION_RULE_ID);
            //基本数据逻辑验证
            this.CheckExist();

            // Both the parent rule and the detail itself must exist. The detail is loaded by the
            // DTO's GUID, and the DTO is then mapped onto it.
            InitDetail(entityDetail.GUID);
            //基本数据逻辑验证
            this.CheckDetailExist();

            //业务数据赋值处理
            this.SetDetailDefault(entityDetail);

            //AutoMapper自动转换
            WmsAutoMapper.Mapper.Map(entityDetail, detail);

            //基本字段赋值
            fillService.AutoFillModelData(detail);

            //更新数据库
            repo.Update(detail);

            unitofWorkWrap.Commit();
        }

        public void DeleteDetails(string id)
        {
            Init(id);

            CheckExist();

            // The delete is issued only when details exist. Commit still runs either way, so
            // calling this for a rule with no details succeeds without changes.
            var details = GetDetails(id);
            if (details.Count > 0)
            {
                unitofWorkWrap.Delete(details);
            }

            unitofWorkWrap.Commit();
        }

        public void DeleteDetail(string guid)
        {
            // Loads only the detail by GUID and does not call Init, so the parent rule is not
            // checked here.
            InitDetail(guid);

            CheckDetailExist();

            unitofWorkWrap.Delete(detail);
            unitofWorkWrap.Commit();
        }

        public string CreateDetailExe(TaskGenerateDetailExcuteEditDTO entityDetailExe)
        {
            //基本字段验证
            this.CheckReqired(entityDetailExe);

            // The parent detail is loaded through PARENT_GUID. GenerateDetailExeMaxLineId then
            // reads this detail to number the new entry within it.
            InitDetail(entityDetailExe.PARENT_GUID);
            //基本数据逻辑验证
            this.CheckDetailExist();

            //业务数据赋值处理
            entityDetailExe.LINE_ID = this.GenerateDetailExeMaxLineId();
            entityDetailExe.GUID = CommonMethod.GenerateGUID();

            //AutoMapper自动转换
            this.detailExe = WmsAutoMapper.Mapper.Map<TaskGenerateDetailExcuteEditDTO, task_generate_detail_excute>(entityDetailExe);

            //基本字段赋值
            fillService.AutoFillModelData(detailExe);

            //插入数据库
            repo.Insert<task_generate_detail_excute>(detailExe);

            unitofWorkWrap.Commit();

            return detailExe.GUID;
        }

        public void EditDetailExe(TaskGenerateDetailExcuteEditDTO entityDetailExe)
        {
            //基本字段验证
            this.CheckReqired(entityDetailExe);

            // The entry is located by its own GUID alone. Its parent detail is not reloaded or
            // checked.
            InitDetailExe(entityDetailExe.GUID);
            //基本数据逻辑验证
            this.CheckDetailExeExist();

            //AutoMapper自动转换
            WmsAutoMapper.Mapper.Map(entityDetailExe, detailExe);

            //基本字段赋值
            fillService.AutoFillModelData(detailExe);

            //更新数据库
            repo.Update(detailExe);

            unitofWorkWrap.Commit();
        }

        public void DeleteDetailExe(string guid)
        {
            // Loads the execution entry by GUID and deletes it only after CheckDetailExeExist
            // confirms it was found.
            InitDetailExe(guid);

            CheckDetailExeExist();

            unitofWorkWrap.Delete(detailExe);
            unitofWorkWrap.Commit();
        }

        #region Check
        /// <summary>
        /// Checks fields in a fixed order and throws a business exception at the first one that is
        /// null or empty. A DTO missing several fields reports only the first.
        /// </summary>
        private void CheckReqired(TaskGenerateRuleEditDTO entity)
        {
            if (string.IsNullOrEmpty(entity.TASK_GENERATION_RULE_ID))
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("{0}不能为空"), C.R("TASK_GENERATION_RULE_ID")));
            }

            if (string.IsNullOrEmpty(entity.TASK_GENERATION_RULE_NAME))
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("{0}不能为空"), C.R("TASK_GENERATION_RULE_NAME")));
            }

            if (string.IsNullOrEmpty(entity.DATA_SOURCE))
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("{0}不能为空"), C.R("DATA_SOURCE")));
            }

            if (string.IsNullOrEmpty(entity.GENERATE_DIMENSION))
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("{0}不能为空"), C.R("GENERATE_DIMENSION")));
            }
        }

        private void CheckReqired(TaskGenerateRuleDetailEditDTO detail)
        {
            if (string.IsNullOrEmpty(detail.TASK_GENERATION_RULE_ID))
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("{0}不能为空"), C.R("TASK_GENERATION_RULE_ID")));
            }

            if (string.IsNullOrEmpty(detail.DEVICE_TYPE))
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("{0}不能为空"), C.R("DEVICE_TYPE")));
            }

            if (string.IsNullOrEmpty(detail.DEVICE_NAME))
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("{0}不能为空"), C.R("DEVICE_NAME")));
            }

            if (string.IsNullOrEmpty(detail.DEVICE_TASK_TYPE))
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("{0}不能为空"), C.R("DEVICE_TASK_TYPE")));
            }
        }

        private void CheckReqired(TaskGenerateDetailExcuteEditDTO exeDefault)
        {
            if (string.IsNullOrEmpty(exeDefault.TASK_GENERATION_RULE_ID))
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("{0}不能为空"), C.R("TASK_GENERATION_RULE_ID")));
            }

            if (string.IsNullOrEmpty(exeDefault.EXECUTE_STATUS))
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("{0}不能为空"), C.R("EXECUTE_STATUS")));
            }

            if (string.IsNullOrEmpty(exeDefault.PARENT_GUID))
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("{0}不能为空"), C.R("PARENT_GUID")));
            }
        }

        /// <summary>
        /// Expects Init to have run. The message includes the id field stored by that call.
        /// </summary>
        private void CheckExist()
        {
            if (master == null)
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("TASK_GENERATION_RULE_ID"), id));
            }
        }

        private void CheckDetailExist()
        {
            if (detail == null)
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]不存在或已删除"), C.R("TASK_GENERATION_RULE_ID"), id, C.R("GUID"), guid));
            }
        }

        /// <summary>
        /// Reads the stored details of the DTO's rule id, so a DEVICE_TYPE already in use by
        /// another detail of that rule causes a rejection.
        /// </summary>
        private void CheckEquipmentExist(TaskGenerateRuleDetailEditDTO entityDetail)
        {
            if (GetDetails(entityDetail.TASK_GENERATION_RULE_ID).Any(a => a.DEVICE_TYPE == entityDetail.DEVICE_TYPE))
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]已存在"), C.R("TASK_GENERATION_RULE_ID"), entityDetail.TASK_GENERATION_RULE_ID, C.R("DEVICE_TYPE"), entityDetail.DEVICE_TYPE));
            }
        }

        private void CheckDetailExeExist()
        {
            if (detailExe == null)
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("GUID"), exeGuid));
            }
        }

        /// <summary>
        /// The inverse of CheckExist, used by Create. Finding an existing rule is the failure case
        /// here.
        /// </summary>
        private void CheckAleadyExist()
        {
            if (master != null)
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("TASK_GENERATION_RULE_ID"), id));
            }
        }

        /// <summary>
        /// 删除规则的时候，验证该规则是否被引用，只有未引用时才可以删除
        /// </summary>
        /// <param name="id"></param>
        private void CheckRuleUsed(string id)
        {
            // Takes the first mining row GUID for this rule. A non-empty result means the rule is
            // referenced.
            var taskGenerateMining = repo.GetQueryableByQuery<task_generate_mining>(n => n.TASK_GENERATION_RULE_ID == id, false).Select(n => n.GUID).FirstOrDefault();
            // Doubles backslashes and single quotes so the id can be embedded inside the quoted
            // SQL literal below. For example, the id A'B becomes A''B.
            var safeId = id?.Replace("\\", "\\\\").Replace("'", "''");
            // Uses FIND_IN_SET to match the rule id as one element of the comma-separated
            // task_rule column of entry_location_mapping. For example, a task_rule of "R1,R2"
            // matches id R2.
            var taskGenerate = repo.ExecuteScalar($"SELECT 1 FROM `entry_location_mapping` WHERE GUID IN (SELECT `entry_location_mapping`.GUID FROM `entry_location_mapping` JOIN `task_generate_rule` ON FIND_IN_SET(`task_generate_rule`.TASK_GENERATION_RULE_ID, `entry_location_mapping`.task_rule) > 0 WHERE `entry_location_mapping`.task_rule IS NOT NULL AND `task_generate_rule`.TASK_GENERATION_RULE_ID = '{safeId}')");
            // Either reference blocks deletion: a non-empty mining GUID, or a non-null scalar
            // result from the mapping query.
            if (!string.IsNullOrEmpty(taskGenerateMining) || taskGenerate != null  )
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("{0}[{1}]已引用,不可删除"), C.R("TASK_GENERATION_RULE_ID"), id));
            }
        }
        #endregion
    }
}
