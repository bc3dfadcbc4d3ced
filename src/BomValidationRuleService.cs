/*
 * Validates, loads and saves BOM validation rules and their detail lines. Each write first checks
 * required fields. It then calls Init or InitDetail to load the current rows into the id, guid,
 * master and detail fields, which the Check methods and GetDetailMaxLineId read, so Init must run
 * before them on the same instance. DTOs are mapped onto entities with WmsAutoMapper, filled by
 * fillService, and written through repo or unitofWorkWrap; only DeleteDetails and DeleteDetail
 * call Commit here.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service
{
    public class BomValidationRuleService : IBomValidationRuleService
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public BomValidationRuleService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitofWorkWrap = unitofWorkWrap;
            // fillService is built here rather than taken from the container; Create, Edit,
            // CreateDetail and EditDetail pass each entity through its AutoFillModelData before
            // writing.
            this.fillService = new BaseService();
        }
        private BaseService fillService;
        private string id = null;
        private string guid = null;

        /// <summary>
        /// master and detail hold the rows last loaded by Init and InitDetail. They stay set
        /// between calls, so every public write reloads them from its own input rather than relying
        /// on an earlier call.
        /// </summary>
        private bom_validation_rule master = null;
        private bom_validation_rule_detail detail = null;

        private IDataDefaultRuleService defaultRuleService;

        /**搜索方法**/
        public List<bom_validation_rule> Search(SearchParameters searchParameters)
        {
            List<bom_validation_rule> list_master = repo.GetByPage<bom_validation_rule>(searchParameters, "", false).ToList();

            return list_master;
        }
        public List<bom_validation_rule_detail> SearchDetail(SearchParameters searchParameters)
        {
            return repo.GetByPage<bom_validation_rule_detail>(searchParameters, "", false).ToList();
        }
        /*查询方法*/
        public bom_validation_rule Get(string id)
		{
            bom_validation_rule res = repo.GetByID<bom_validation_rule>(id);
            return res;
        }
        public List<bom_validation_rule_detail> GetDetails(string id)
        {
            return repo.GetByQuery<bom_validation_rule_detail>(n => n.BOM_VALIDATION_RULE_ID == id, true);
        }

        public bom_validation_rule_detail GetDetail(string guid)
        {
            return repo.GetByID<bom_validation_rule_detail>(guid);
        }

        public decimal? GetDetailMaxLineId()
        {
            // Takes the highest LINE_ID among the details of the rule held in master, so master
            // must already be loaded; in CreateDetail, Init followed by CheckExist guarantees
            // that.
            return repo.GetQueryableByQuery<bom_validation_rule_detail>(n => n.BOM_VALIDATION_RULE_ID == master.BOM_VALIDATION_RULE_ID).OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();
        }

        private void SetDefault(BomValidationRuleEditDTO entity)
        {
            // A missing or empty IS_ACTIVE becomes "N" before mapping, so a rule saved without the
            // flag is stored as inactive.
            if (string.IsNullOrEmpty(entity.IS_ACTIVE))
            {
                entity.IS_ACTIVE = "N";
            }
        }
        private void SetDetailDefault(BomValidationRuleDetailEditDTO entityDetail)
        {
            if (string.IsNullOrEmpty(entityDetail.IS_ACTIVE))
            {
                entityDetail.IS_ACTIVE = "N";
            }
        }

        public void Init(string id)
        {
            this.id = id;
            // master is null when no rule has this id; CheckExist and CheckAleadyExist turn that
            // into an error or a go-ahead.
            master = this.Get(id);
        }
        private void InitDetail(string guid)
        {
            this.guid = guid;
            detail = this.GetDetail(guid);
        }

        public decimal GenerateDetailMaxLineId()
        {
            return (GetDetailMaxLineId().GetValueOrDefault() + 1);
        }


        /*创建方法*/
        public string Create(BomValidationRuleEditDTO entity)
		{
            // Required fields are checked first, so Init never runs with an empty id.
            CheckReqired(entity);
            Init(entity.BOM_VALIDATION_RULE_ID);
            // Create only proceeds when no rule with this id exists yet; otherwise it throws.
            CheckAleadyExist();
            SetDefault(entity);
            // The freshly mapped entity replaces the null master, so the returned id is the one
            // taken from the DTO.
            master = WmsAutoMapper.Mapper.Map<BomValidationRuleEditDTO, bom_validation_rule>(entity);
            fillService.AutoFillModelData(master);
            // The insert goes through unitofWorkWrap, while Edit updates through repo.
            unitofWorkWrap.Insert(master);
            return master.BOM_VALIDATION_RULE_ID;
        }
        
        /*编辑方法*/
        public void Edit(BomValidationRuleEditDTO entity)
		{
            CheckReqired(entity);
            Init(entity.BOM_VALIDATION_RULE_ID);
            CheckExist();
            SetDefault(entity);
            // Mapping onto the loaded master updates it in place, so fields the DTO does not map
            // keep their stored values.
            WmsAutoMapper.Mapper.Map(entity, master);
            fillService.AutoFillModelData(master);
            repo.Update<bom_validation_rule>(master);
        }
		
		/*删除方法*/
        public void Delete(string id)
		{
            Init(id);
            CheckExist();
            // Only the header row is removed; its detail lines are removed by DeleteDetails.
            unitofWorkWrap.Delete<bom_validation_rule>(master);
        }

        /*创建方法*/
        public string CreateDetail(BomValidationRuleDetailEditDTO entityDetail)
        {
            CheckReqired(entityDetail);
            Init(entityDetail.BOM_VALIDATION_RULE_ID);
            CheckExist();
            // Any GUID sent by the caller is overwritten with a new one, which becomes the
            // returned key.
            entityDetail.GUID = CommonMethod.GenerateGUID();
            // Needs master, loaded by Init above, to find the rule's current highest line.
            entityDetail.LINE_ID = GenerateDetailMaxLineId();
            SetDetailDefault(entityDetail);
            this.detail = WmsAutoMapper.Mapper.Map<BomValidationRuleDetailEditDTO, bom_validation_rule_detail>(entityDetail);
            fillService.AutoFillModelData(this.detail);
            repo.Insert<bom_validation_rule_detail>(this.detail);
            return detail.GUID;
        }

        /*编辑方法*/
        public void EditDetail(BomValidationRuleDetailEditDTO entityDetail)
        {
            CheckReqired(entityDetail);
            Init(entityDetail.BOM_VALIDATION_RULE_ID);
            CheckExist();
            // The detail is looked up by GUID alone, after its parent rule is confirmed to exist.
            InitDetail(entityDetail.GUID);
            CheckDetailExist();
            SetDetailDefault(entityDetail);
            WmsAutoMapper.Mapper.Map(entityDetail, detail);
            fillService.AutoFillModelData(detail);
            repo.Update<bom_validation_rule_detail>(detail);
        }  


        /*删除方法*/
        public void DeleteDetails(string id)
        {
            Init(id);
            CheckExist();
            List<bom_validation_rule_detail> details = GetDetails(id);
            // The delete is skipped for a rule with no details, but Commit still runs.
            if (details.Count > 0)
            {
                unitofWorkWrap.Delete<bom_validation_rule_detail>(details);
            }
            unitofWorkWrap.Commit();
        }

        /*删除方法*/
        public void DeleteDetail(string guid)
        {
            InitDetail(guid);
            CheckDetailExist();
            unitofWorkWrap.Delete<bom_validation_rule_detail>(detail);
            unitofWorkWrap.Commit();
        }


        /*校验必输*/
        private void CheckReqired(BomValidationRuleEditDTO entity)
		{
			if(string.IsNullOrEmpty(entity.BOM_VALIDATION_RULE_ID))
			{
				// Each check throws on the first empty field and names that field in a localized
				// message.
				throw new BusinessException(string.Format(C.R("{0}不能为空"),C.R("BOM_VALIDATION_RULE_ID")));;
			}
			 
			if(string.IsNullOrEmpty(entity.BOM_VALIDATION_RULE_NAME))
			{
				throw new BusinessException(string.Format(C.R("{0}不能为空"),C.R("BOM_VALIDATION_RULE_NAME")));;
			}
		}
        /*校验必输*/
        private void CheckReqired(BomValidationRuleDetailEditDTO detail)
        {
            if (string.IsNullOrEmpty(detail.BOM_VALIDATION_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("BOM_VALIDATION_RULE_ID"))); ;
            }

            if (string.IsNullOrEmpty(detail.BOM_VALIDATION_MODULE))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("BOM_VALIDATION_MODULE"))); ;
            }

            if (string.IsNullOrEmpty(detail.ORDER_TYPE))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("ORDER_TYPE"))); ;
            }

            if (string.IsNullOrEmpty(detail.BOM_VALIDATION_METHOD))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("BOM_VALIDATION_METHOD"))); ;
            }

            if (string.IsNullOrEmpty(detail.BOM_VALIDATION_STEP))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("BOM_VALIDATION_STEP"))); ;
            }
        }
        /*校验是否存在*/
        private void CheckExist()
        {
            if (master == null)
            {
                // The message shows the id last passed to Init.
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("BOM_VALIDATION_RULE_ID"), id));
            }
        }
        private void CheckDetailExist()
        {
            if (detail == null)
            {
                // The message names both the rule id and the detail GUID stored by the last Init
                // and InitDetail calls.
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]不存在或已删除"), C.R("BOM_VALIDATION_RULE_ID"), id, C.R("GUID"), guid));
            }
        }

        private void CheckAleadyExist()
        {
            if (master != null)
            {
                // Used only by Create, where an existing rule is a conflict.
                throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("BOM_VALIDATION_RULE_ID"), id));
            }
        }
            
    }
}
