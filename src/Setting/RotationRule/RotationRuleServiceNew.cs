/*
 * Creates and edits rotation rules and adds, lists or removes their detail rows, validating each
 * DTO before anything is written. Most write paths first register the rule id with the
 * related-data object. After that, the Rule property reads the registered rule and the existence
 * checks test it, so Init must run before Rule, CheckExist, CheckAleadyExist or GetNextLineId are
 * used. New and changed rows are queued through the unit of work, while detail reads and bulk
 * detail deletion go straight to the repository. Every validation failure surfaces as a
 * BusinessException.
 */
using Quantum.Contract;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Common.Define;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cache.Rule;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Setting.RotationRule
{
    public class RotationRuleServiceNew : IRotationRuleServiceNew
    {
        private CrudRepositoryBase repo;
        /// <summary>
        /// Insert and Update of rules and details are queued through this unit of work; no method
        /// in this class commits it.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        /// <summary>
        /// Holds the rule id registered by Init; Rule and the error messages both read from it.
        /// </summary>
        private ICacheRotationRuleRelatedData relatedData;
        private BaseService baseService;
        public RotationRuleServiceNew(
            CrudRepositoryBase repo,
            UnitOfWorkWrap<scmwmsContext> unitOfWork,
            ICacheRotationRuleRelatedData relatedData,
            BaseService baseService
            )
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.relatedData = relatedData;
            this.baseService = baseService;
        }

        /// <summary>
        /// Reads whatever rule the last Init registered; the existence checks treat a null result
        /// as no such rule.
        /// </summary>
        public rotation_rule Rule => relatedData.Get();
        public void Init(string ruleId)
        {
            relatedData.Register(ruleId);
        }
        /// <summary>
        /// Order matters: the id is validated before it is registered, and registration must
        /// precede the duplicate check, which throws if the id already resolves to a rule.
        /// </summary>
        public void Create(RotationRuleEditDTO editDTO)
        {
            CheckReqired(editDTO);
            Init(editDTO.ROTATION_RULE_ID);
            CheckAleadyExist();
            SetDefault(editDTO);
            var model = WmsAutoMapper.Mapper.Map<RotationRuleEditDTO, rotation_rule>(editDTO);
            baseService.AutoFillModelData(model);
            unitOfWork.Insert(model);
        }

        public void Edit(RotationRuleEditDTO editDTO)
        {
            CheckReqired(editDTO);
            Init(editDTO.ROTATION_RULE_ID);
            CheckExist();
            SetDefault(editDTO);
            // Maps the DTO onto the object returned by Rule rather than a new instance, so fields
            // the mapping leaves untouched keep their stored values; that object is then updated.
            WmsAutoMapper.Mapper.Map(editDTO, Rule);
            baseService.AutoFillModelData(Rule);
            unitOfWork.Update(Rule);
        }

        public void CreateDetail(RotationRuleDetailEditDTO editDTO)
        {
            CheckReqired(editDTO);
            Init(editDTO.ROTATION_RULE_ID);
            CheckExist();
            SetDefault(editDTO);
            // Any LINE_ID in the DTO is overwritten with one past the highest line currently
            // stored for this rule.
            editDTO.LINE_ID = GetNextLineId();
            var model = WmsAutoMapper.Mapper.Map<RotationRuleDetailEditDTO, rotation_rule_detail>(editDTO);
            baseService.AutoFillModelData(model);
            unitOfWork.Insert(model);
        }

        /// <summary>
        /// Removes every detail whose rule id matches, without registering the rule or checking
        /// that it exists.
        /// </summary>
        public void DeleteDetail(string ruleId)
        {
            repo.Delete<rotation_rule_detail>(x => x.ROTATION_RULE_ID == ruleId);
        }

        /// <summary>
        /// Unlike CreateDetail, this does not register the rule, check that it exists or assign
        /// LINE_ID, so the DTO's rule id and LINE_ID are inserted as given once the required fields
        /// pass.
        /// </summary>
        public void OnlyCreateDetail(RotationRuleDetailEditDTO editDTO)
        {
            CheckReqired(editDTO);
            SetDefault(editDTO);
            var model = WmsAutoMapper.Mapper.Map<RotationRuleDetailEditDTO, rotation_rule_detail>(editDTO);
            baseService.AutoFillModelData(model);
            unitOfWork.Insert(model);
        }
        public List<rotation_rule_detail> GetDetails(string ruleId)
        {
            return repo.GetByQuery<rotation_rule_detail>(x => x.ROTATION_RULE_ID == ruleId);
        }
        private void SetDefault(RotationRuleEditDTO editDTO)
        {
            // Runs IS_ACTIVE through ToEmptyConvert before mapping, so the mapped entity carries
            // the converted value.
            editDTO.IS_ACTIVE = editDTO.IS_ACTIVE.ToEmptyConvert();
        }

        private void SetDefault(RotationRuleDetailEditDTO editDTO)
        {
            editDTO.IS_ACTIVE = editDTO.IS_ACTIVE.ToEmptyConvert();
        }

        private int GetNextLineId()
        {
            var detail = repo.GetQueryableByQuery<rotation_rule_detail>(x => x.ROTATION_RULE_ID == Rule.ROTATION_RULE_ID).OrderByDescending(x => x.LINE_ID).Select(x => x.LINE_ID).FirstOrDefault();
            return (detail.ToIntNum() + 1);
        }



        /// <summary>
        /// Rejects a null or empty id, then name, in that order, so only the first missing field is
        /// reported.
        /// </summary>
        private void CheckReqired(RotationRuleEditDTO editDTO)
        {
            if (string.IsNullOrEmpty(editDTO.ROTATION_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R(nameof(editDTO.ROTATION_RULE_ID))));
            }
            if (string.IsNullOrEmpty(editDTO.ROTATION_RULE_NAME))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R(nameof(editDTO.ROTATION_RULE_NAME))));
            }
        }

        private void CheckReqired(RotationRuleDetailEditDTO editDTO)
        {
            if (string.IsNullOrEmpty(editDTO.ROTATION_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R(nameof(editDTO.ROTATION_RULE_ID))));
            }
            if (string.IsNullOrEmpty(editDTO.TABLE_NAME))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R(nameof(editDTO.TABLE_NAME))));
            }
            if (string.IsNullOrEmpty(editDTO.ROTATION_FIELD))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R(nameof(editDTO.ROTATION_FIELD))));
            }
        }

        /// <summary>
        /// Used by Create: a registered id that already resolves to a rule is a duplicate, and the
        /// message quotes the registered id.
        /// </summary>
        private void CheckAleadyExist()
        {
            if (Rule != null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R(nameof(Rule.ROTATION_RULE_ID)), relatedData.RuleId));
            }
        }

        /// <summary>
        /// Used by Edit and CreateDetail so they never map onto or number lines for a rule that is
        /// not there.
        /// </summary>
        private void CheckExist()
        {
            if (Rule == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R(nameof(Rule.ROTATION_RULE_ID)), relatedData.RuleId));
            }
        }
    }
}
