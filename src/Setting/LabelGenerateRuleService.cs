/*
 * Maintains label generation rules together with a matching next_number_gen row whose KEY_NAME
 * equals the rule's LABEL_RULE_ID. Create and Edit load both rows into fields by that ID, check
 * that both are absent or both present, map the DTO, default the Y/N flags, and copy the rule's
 * numbering settings into the generator through BuildNextNumberGen before one commit. Delete
 * removes both rows by the same IDs. The read methods list rules, and one of them also swaps type
 * codes for their display names.
 */
using Quantum.FrameWorkCore.Auth;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Extensions;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.Extensions;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DapperEx;

namespace SCM.WMS7.Service.Setting
{
    public class LabelGenerateRuleService : BaseService, ILabelGenerateRuleService
    {
        private IWmsWorkContext _unity;

        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public LabelGenerateRuleService(IWmsWorkContext unity, BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork)
        {
            this._unity = unity;
            this._baseDataEx = baseDataEx;
            this._crud = crud;
            this._unitofWork = unitofWork;
            // Holds the label type code setting, used here only to turn a type code into its name
            // for the duplicate-type message.
            this._lableType = new SysCodeSetting(SysCodeSetting.LABLE_TYPE, unity);
        }

        private SysCodeSetting _lableType;
        private label_generate_rule _lableGenerateRule;
        /// <summary>
        /// Generator row paired with the current rule. BuildNextNumberGen updates it in place when
        /// it is loaded and creates a new one when it is null.
        /// </summary>
        private next_number_gen _nextNumberGen;

        public void Create(LabelGenerateRuleEditDTO editDto)
        {
            SetLableGenerate(editDto.LABEL_RULE_ID);
            SetNextNumberGen(editDto.LABEL_RULE_ID);
            CheckExist();
            // Both the rule and its generator must be absent, so a leftover generator with this
            // key also blocks creation.
            CheckNexNumberGenExist();

            // Only one rule may exist for each LABEL_RULE_TYPE. Create runs this check.
            CheckLableTypeExist(editDto.LABEL_RULE_TYPE);

            // A fresh entity is used because CheckExist has just shown that the loaded field is
            // null.
            _lableGenerateRule = WmsAutoMapper.Mapper.Map(editDto, new label_generate_rule());

            SetDefault();
            AutoFillModelData(_lableGenerateRule);
            _crud.Insert(_lableGenerateRule);

            // This must follow SetDefault, because the generator copies the rule's flags.
            // _nextNumberGen is null here, so a new generator row is built.
            BuildNextNumberGen();
            AutoFillModelData(_nextNumberGen);
            _crud.Insert(_nextNumberGen);
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// Only null flags are replaced with N, and an empty string is kept. BuildNextNumberGen
        /// also treats blank IS_DATE_BASED and LEADING_ZEROS as N. So with LEADING_ZEROS set to an
        /// empty string, the rule stores the empty string while the generator gets N.
        /// </summary>
        private void SetDefault()
        {
            _lableGenerateRule.IS_ACTIVE = _lableGenerateRule.IS_ACTIVE ?? "N";
            _lableGenerateRule.IS_DATE_BASED = _lableGenerateRule.IS_DATE_BASED ?? "N";
            _lableGenerateRule.LEADING_ZEROS = _lableGenerateRule.LEADING_ZEROS ?? "N";
            _lableGenerateRule.IS_INCREASE_LENGTH = _lableGenerateRule.IS_INCREASE_LENGTH ?? "N";
            _lableGenerateRule.IS_RESET_YEAR = _lableGenerateRule.IS_RESET_YEAR ?? "N";
            _lableGenerateRule.IS_RESET_MONTH = _lableGenerateRule.IS_RESET_MONTH ?? "N";
        }

        public void Delete(List<string> ids)
        {

            _crud.BatchDelete<label_generate_rule>(n => ids.Contains(n.LABEL_RULE_ID));
            // Generators are matched by KEY_NAME, which is set to the rule ID, so one list removes
            // both sides in a single commit.
            _crud.BatchDelete<next_number_gen>(n => ids.Contains(n.KEY_NAME));
            _unitofWork.Commit(true);
        }

        public void Edit(LabelGenerateRuleEditDTO editDto)
        {
            SetLableGenerate(editDto.LABEL_RULE_ID);
            CheckNoExist();
            SetNextNumberGen(editDto.LABEL_RULE_ID);
            // The generator is checked after the rule, so its missing-row message can quote the
            // rule ID.
            CheckNexNumberGenNoExist();


            WmsAutoMapper.Mapper.Map(editDto, _lableGenerateRule);
            SetDefault();

            AutoFillModelData(_lableGenerateRule);

            // The loaded generator is updated in place, so its IS_REF_TO_TABLE and NUMBER_CARRY
            // keep their current values unless they are empty.
            BuildNextNumberGen();
            AutoFillModelData(_nextNumberGen);

            _unitofWork.Commit(true);
        }

        private void CheckLableTypeExist(string type)
        {
            label_generate_rule generateRule;
            // Any existing rule with this type counts, whatever its IS_ACTIVE value.
            generateRule = _crud.Get<label_generate_rule>(n => n.LABEL_RULE_TYPE == type, false);
            if (generateRule != null)
            {
                throw new BusinessException(string.Format(C.R("Setting_000654"), _lableType.GetDetailName(generateRule.LABEL_RULE_TYPE)));
            }

        }





        public List<label_generate_rule> Search(SearchParameters searchParameters)
        {
            return  _crud.GetByPage<label_generate_rule>(searchParameters).ToList();
        }



        public label_generate_rule GetLableGenerateRuleById(string id)
        {
            return _crud.GetByID<label_generate_rule>(id);
        }




        private void CheckNoExist()
        {
            if (_lableGenerateRule == null)
            {
                throw new BusinessException(C.R("Outbound_000006"));
            }
        }
        private void CheckExist()
        {
            if (_lableGenerateRule != null)
            {
                throw new BusinessException(string.Format(C.R("Setting_000655"), _lableGenerateRule.LABEL_RULE_ID));
            }
        }
        private void SetLableGenerate(string id)
        {
            _lableGenerateRule = GetLableGenerateRuleById(id);
        }

        private void SetLableGenerate(label_generate_rule generateLableRule)
        {
            _lableGenerateRule = generateLableRule;
        }

        private void BuildNextNumberGen()
        {
            _nextNumberGen = _nextNumberGen == null ? new next_number_gen() : _nextNumberGen;
            // KEY_NAME and COLUMN_NAME both take the rule ID, and that is how GetNextNumberGenById
            // and Delete find the generator again.
            _nextNumberGen.KEY_NAME = _lableGenerateRule.LABEL_RULE_ID;
            _nextNumberGen.COLUMN_NAME = _lableGenerateRule.LABEL_RULE_ID;
            _nextNumberGen.TABLE_DESCRIPTION = _lableGenerateRule.LABEL_RULE_NAME;
            _nextNumberGen.ALPHA_PREFIX = _lableGenerateRule.LABEL_ALPHA_PREFIX;
            _nextNumberGen.IS_DATE_BASED = string.IsNullOrWhiteSpace(_lableGenerateRule.IS_DATE_BASED) ? "N" : _lableGenerateRule.IS_DATE_BASED;
            _nextNumberGen.IS_INCREASE_LENGTH = _lableGenerateRule.IS_INCREASE_LENGTH;
            _nextNumberGen.IS_RESET_MONTH = _lableGenerateRule.IS_RESET_MONTH;
            _nextNumberGen.IS_RESET_YEAR = _lableGenerateRule.IS_RESET_YEAR;
            _nextNumberGen.DATE_FORMAT = _lableGenerateRule.DATE_FORMAT;
            _nextNumberGen.LEADING_ZEROS = string.IsNullOrWhiteSpace(_lableGenerateRule.LEADING_ZEROS) ? "N" : _lableGenerateRule.LEADING_ZEROS;
            // A null TOTAL_LENGTH converts to 0.
            _nextNumberGen.TOTAL_LENGTH = Convert.ToDecimal(_lableGenerateRule.TOTAL_LENGTH);
            _nextNumberGen.ALPHA_SUFFIX = _lableGenerateRule.ALPHA_SUFFIX;
            // These fall back to Y and 10 only when the generator has no value yet, as on a newly
            // built row.
            _nextNumberGen.IS_REF_TO_TABLE = string.IsNullOrEmpty(_nextNumberGen.IS_REF_TO_TABLE) ? "Y" : _nextNumberGen.IS_REF_TO_TABLE;
            _nextNumberGen.NUMBER_CARRY = string.IsNullOrEmpty(_nextNumberGen.NUMBER_CARRY) ? "10" : _nextNumberGen.NUMBER_CARRY;
            
        }

        private void CheckNexNumberGenNoExist()
        {
            if (_nextNumberGen == null)
            {
                throw new BusinessException(string.Format(C.R("Setting_000656"), _lableGenerateRule.LABEL_RULE_ID));
            }
        }
        private void CheckNexNumberGenExist()
        {
            if (_nextNumberGen != null)
            {
                throw new BusinessException(string.Format(C.R("Setting_000657"), _nextNumberGen.KEY_NAME));
            }
        }
        private void SetNextNumberGen(string id)
        {
            _nextNumberGen = GetNextNumberGenById(id);
        }

        private next_number_gen GetNextNumberGenById(string id)
        {
            return _crud.GetByID<next_number_gen>(id);
        }

        public List<label_generate_rule> SearchAllActvieRule()
        {
            // Returns only rules whose IS_ACTIVE is Y, with the newest CREATED_DATE first.
            return _crud.GetByQuery<label_generate_rule>(l => l.IS_ACTIVE == "Y", true, false).OrderByDescending(o=>o.CREATED_DATE).ToList();
        }

        public List<label_generate_rule> GetLabelRuleAndTypeName()
        {
            var result = _crud.GetByQuery<label_generate_rule>(l => l.IS_ACTIVE == "Y", true, false).OrderByDescending(o => o.CREATED_DATE).ToList();
            var dicType = CommonMethod.GetSysCodeDictonary("LabelType", _unity);

            // Overwrites each code with its display name on the returned entities. Blank codes,
            // and codes with no entry in the LabelType dictionary, are left as they are.
            foreach (var item in result)
            {
                if (!string.IsNullOrWhiteSpace(item.LABEL_RULE_TYPE)
                 && dicType.ContainsKey(item.LABEL_RULE_TYPE))
                {
                    item.LABEL_RULE_TYPE = dicType[item.LABEL_RULE_TYPE];
                }
            }
            return result;
        }
    }
}
