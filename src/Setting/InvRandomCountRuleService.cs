/*
 * Validates and stores inventory random count rules, one row per INV_RANDOM_COUNT_RULE_ID. Create
 * and Edit run the same sequence: required-field and ratio checks on the DTO, loading any existing
 * row into _model through Init, an existence check in opposite directions, defaulting IS_ACTIVE,
 * mapping, and a commit through the wrapped unit of work. The loaded row lives in instance fields,
 * so each call overwrites what the previous one loaded.
 */
using Quantum.FrameWorkCore.Auth;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Extensions;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.UIModel;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Show;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using SCM.WMS7.DapperEx.Query;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DapperEx;

namespace SCM.WMS7.Service.Setting
{
    public class InvRandomCountRuleService : IInvRandomCountRuleService
    {
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public InvRandomCountRuleService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this._unity = unity;
            this._repo = repo;
            this._unitOfWorkWrap = unitOfWorkWrap;
            // This is resolved from the work context rather than injected. Create uses it to fill
            // audit data.
            this._infoService = unity.Resolve<BaseInfoService>();
        }

        /// <summary>
        /// Set by Init so the not-found message can name the ID that was looked up.
        /// </summary>
        private string _ruleId;
        private inv_random_count_rule _model;
        private BaseInfoService _infoService;

        public string Create(InvRandomCountRuleEditDTO rule)
        {
            // 必须校验
            CheckRequired(rule);
            CheckRatioValidate(rule);
            // The row is loaded before the existence check, and any row found here makes Create
            // fail.
            Init(rule.INV_RANDOM_COUNT_RULE_ID);
            CheckAleadyExist();
            // This changes the DTO itself, so the caller's object also sees an empty IS_ACTIVE
            // replaced by N.
            SetDefault(rule);
            // _model is null at this point, so the object returned by the mapper is stored back
            // into the field before it is filled and inserted.
            _model = WmsAutoMapper.Mapper.Map(rule, _model);
            _infoService.AutoFillModelData<inv_random_count_rule>(_model);
            _repo.Insert(_model);
            _unitOfWorkWrap.Commit();
            return _model.INV_RANDOM_COUNT_RULE_ID;
        }

        public void Edit(InvRandomCountRuleEditDTO rule)
        {
            CheckRequired(rule);
            CheckRatioValidate(rule);
            Init(rule.INV_RANDOM_COUNT_RULE_ID);
            CheckExist();
            SetDefault(rule);
            // The mapping writes onto the row loaded by Init, and the commit is the only step
            // after it.
            WmsAutoMapper.Mapper.Map(rule, _model);
            _unitOfWorkWrap.Commit();
        }

        public void Delete(string ruleId)
        {
            // Deletes by key without checking first that the row exists.
            _repo.Delete<inv_random_count_rule>(ruleId);
            _unitOfWorkWrap.Commit();
        }

        public inv_random_count_rule Get(string ruleId)
        {
            return _repo.GetByID<inv_random_count_rule>(ruleId);
        }
        public List<inv_random_count_rule> Search(SearchParameters search)
        {
            return _repo.GetByPage<inv_random_count_rule>(search).ToList();
        }
        



        private void Init(string ruleId)
        {
            _ruleId = ruleId;
            _model = Get(ruleId);
        }

        private void CheckRequired(InvRandomCountRuleEditDTO edit)
        {
            if (string.IsNullOrEmpty(edit.INV_RANDOM_COUNT_RULE_ID))
            {
                throw new BusinessException(C.R("INV_RANDOM_COUNT_RULE_ID") + C.R("不能为空"));
            }
            if (string.IsNullOrEmpty(edit.INV_RANDOM_COUNT_RULE_NAME))
            {
                throw new BusinessException(C.R("INV_RANDOM_COUNT_RULE_NAME") + C.R("不能为空"));
            }
            if (string.IsNullOrEmpty(edit.INV_RANDOM_COUNT_TYPE))
            {
                throw new BusinessException(C.R("INV_RANDOM_COUNT_TYPE") + C.R("不能为空"));
            }
            // Type code 10 also needs a digit type and a ratio. Any other type passes with only
            // ID, name and type.
            if (edit.INV_RANDOM_COUNT_TYPE == "10")
            {
                if (string.IsNullOrEmpty(edit.INV_RANDOM_COUNT_DIGIT_TYPE))
                {
                    throw new BusinessException(C.R("INV_RANDOM_COUNT_DIGIT_TYPE") + C.R("不能为空"));
                }
                if (!edit.INV_RANDOM_COUNT_RATIO.HasValue)
                {
                    throw new BusinessException(C.R("INV_RANDOM_COUNT_RATIO") + C.R("不能为空"));
                }
            }
        }
        private void CheckExist()
        {
            if (_model == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("INV_RANDOM_COUNT_RULE_ID"), _ruleId));
            }
        }

        private void CheckAleadyExist()
        {
            if (_model != null)
            {
                throw new BusinessException(C.R("INV_RANDOM_COUNT_RULE_ID") + _model.INV_RANDOM_COUNT_RULE_ID + C.R("已经存在"));
            }
        }

        private void SetDefault(InvRandomCountRuleEditDTO rule)
        {
            if (string.IsNullOrEmpty(rule.IS_ACTIVE))
            {
                rule.IS_ACTIVE = "N";
            }
        }

        /// <summary>
        /// Runs only when the digit type equals the Ratio ordinal code, and then the ratio must be
        /// above 0 and at most 100: null or 0 fails, 0.5 and 100 pass, and 100.5 fails. It does not
        /// look at INV_RANDOM_COUNT_TYPE, so a ratio digit type is checked whatever the type is.
        /// </summary>
        private void CheckRatioValidate(InvRandomCountRuleEditDTO rule)
        {
            if (rule.INV_RANDOM_COUNT_DIGIT_TYPE == RandomDigitType.Ratio.OrdinalCode())
            {
                if (!rule.INV_RANDOM_COUNT_RATIO.HasValue 
                 || (rule.INV_RANDOM_COUNT_RATIO.HasValue
                    && (rule.INV_RANDOM_COUNT_RATIO.Value > 100 || rule.INV_RANDOM_COUNT_RATIO.Value <= 0)))
                {
                    throw new BusinessException(C.R("INV_RANDOM_COUNT_RATIO") + C.R("大于") + "0" + C.R("并且") + C.R("小于等于") + "100");
                }
            }
        }
    }
}
