/*
 * Maintains multipoint carry rules and their numbered detail lines: validating, creating, editing,
 * deleting and searching them, with every write committed at once through the unit-of-work
 * wrapper. Master and detail operations share the private state fields, which Init and InitDetail
 * fill before the checks and mapping that read them, so Create and Edit depend on Init having just
 * loaded _model. Detail lines are keyed by rule id plus a LINE_ID that CreateDetail assigns as the
 * rule's current highest line plus one.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.EFEx.Service;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Setting
{
    public class MultipointCarryRuleService : IMultipointCarryRuleService
    {
        private Quantum.Framework.IWmsWorkContext _unity;
        /// <summary>
        /// 直接使用EF的ORM方法
        /// </summary>
        private CrudRepositoryBase _repo;
        /// <summary>
        /// UnitOfWork的扩展包装类，使用Unit.Commit进行操作，事务支持
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public MultipointCarryRuleService(Quantum.Framework.IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this._unity = unity;
            this._repo = repo;
            this._unitOfWorkWrap = unitOfWorkWrap;
            // BaseInfoService is resolved from the work context here instead of being injected; it
            // supplies AutoFillModelData for every insert and update below.
            this._infoService = unity.Resolve<BaseInfoService>();
        }

        /// <summary>
        /// _ruleId and _model are set by Init and read by the check methods and by
        /// GetDetailMaxLineId, which filters on _model.CARRY_RULE_ID.
        /// </summary>
        private string _ruleId;
        private decimal _lineId;
        private multipoint_carry_rule _model;
        /// <summary>
        /// Holds the detail entity being created or edited, set by CreateDetail or InitDetail.
        /// </summary>
        private multipoint_carry_rule_detail _modelDetail;
        private BaseInfoService _infoService;

        #region master

        /// <summary>
        /// 搜索
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<multipoint_carry_rule> Search(SearchParameters search)
        {
            return _repo.GetByPage<multipoint_carry_rule>(search).ToList();
        }

        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        public multipoint_carry_rule Get(string ruleId)
        {
            return _repo.GetByID<multipoint_carry_rule>(ruleId);
        }

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="edit"></param>
        public string Create(DTO.Edit.MultiPointCarryRuleEditDTO edit)
        {
            // Order matters: required fields are checked before any lookup, Init loads any rule
            // already stored under the same id, and CheckAleadyExist rejects the create if one was
            // found.
            CheckRequired(edit);
            Init(edit.CARRY_RULE_ID);
            CheckAleadyExist();

            SetDefault(edit);
            // _model is null at this point, so the mapped result must be assigned back; Edit
            // instead maps into the instance it loaded.
            _model = WmsAutoMapper.Mapper.Map<DTO.Edit.MultiPointCarryRuleEditDTO, multipoint_carry_rule>(edit, _model);
            _infoService.AutoFillModelData(_model);
            _repo.Insert(_model);

            _unitOfWorkWrap.Commit();

            // Returns the id from the edit DTO, since the rule key is supplied by the caller
            // rather than generated.
            return _model.CARRY_RULE_ID;
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="edit"></param>
        public void Edit(DTO.Edit.MultiPointCarryRuleEditDTO edit)
        {
            CheckRequired(edit);
            Init(edit.CARRY_RULE_ID);
            // The mirror of Create: the rule must already exist, and its loaded instance is
            // overwritten from the DTO.
            CheckExist();

            SetDefault(edit);
            WmsAutoMapper.Mapper.Map<DTO.Edit.MultiPointCarryRuleEditDTO, multipoint_carry_rule>(edit, _model);
            _infoService.AutoFillModelData(_model);
            _repo.Update(_model);

            _unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ruleId"></param>
        public void Delete(string ruleId)
        {
            // Deletes the master row by key; the detail lines have their own DeleteDetail(ruleId).
            _repo.Delete<multipoint_carry_rule>(ruleId);
            _unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// Sets _ruleId for error messages and loads the rule into _model for the existence checks
        /// that follow.
        /// </summary>
        private void Init(string ruleId)
        {
            _ruleId = ruleId;
            _model = Get(ruleId);
        }

        private void CheckRequired(DTO.Edit.MultiPointCarryRuleEditDTO edit)
        {
            // Throws on the first empty field, so a DTO missing several fields reports only the
            // first, in the order id, name, generate time.
            if (string.IsNullOrEmpty(edit.CARRY_RULE_ID)) { throw new BusinessException(C.R("CARRY_RULE_ID") + C.R("不能为空")); }
            if (string.IsNullOrEmpty(edit.CARRY_RULE_NAME)) { throw new BusinessException(C.R("CARRY_RULE_NAME") + C.R("不能为空")); }
            if (string.IsNullOrEmpty(edit.GENERATE_TIME)) { throw new BusinessException(C.R("GENERATE_TIME") + C.R("不能为空")); }
        }

        private void CheckAleadyExist()
        {
            // Reached only from Create; the message shows the name of the rule already stored
            // under that id, not the name in the request.
            if (_model != null) { throw new BusinessException(C.R("CARRY_RULE_NAME") + _model.CARRY_RULE_NAME + C.R("已经存在")); }
        }

        private void CheckExist()
        {
            if (_model == null) { throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("CARRY_RULE_ID"), _ruleId)); }
        }

        private void SetDefault(DTO.Edit.MultiPointCarryRuleEditDTO rule)
        {
            // A null or empty IS_ACTIVE becomes N before mapping, so new and edited rules are
            // inactive unless the caller sets the flag.
            if (string.IsNullOrEmpty(rule.IS_ACTIVE)) { rule.IS_ACTIVE = "N"; }
        }
        #endregion

        #region detail

        /// <summary>
        /// 搜索
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<multipoint_carry_rule_detail> SearchDetail(SearchParameters search)
        {
            return _repo.GetByPage<multipoint_carry_rule_detail>(search).ToList();
        }

        /// <summary>
        /// 搜索明细
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        public List<multipoint_carry_rule_detail> SearchDetail(string ruleId)
        {
            // Returns every detail line of one rule unpaged, unlike the paged overload above.
            return _repo.GetByQuery<multipoint_carry_rule_detail>(c => c.CARRY_RULE_ID == ruleId);
        }

        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        public multipoint_carry_rule_detail GetDetail(string ruleId, decimal lineId)
        {
            return _repo.GetByID<multipoint_carry_rule_detail>(ruleId, lineId);
        }

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="edit"></param>
        public decimal CreateDetail(DTO.Edit.MultiPointCarryRuleDetailEditDTO edit)
        {
            CheckDetailRequired(edit);
            Init(edit.CARRY_RULE_ID);
            // A detail line can be added only under an existing rule.
            CheckExist();

            edit.LINE_ID = GetMaxLineId(edit.CARRY_RULE_ID);
            // Maps to a new detail entity, so no fields of an earlier _modelDetail carry over.
            _modelDetail = WmsAutoMapper.Mapper.Map<DTO.Edit.MultiPointCarryRuleDetailEditDTO, multipoint_carry_rule_detail>(edit);
            _infoService.AutoFillModelData(_modelDetail);
            _repo.Insert(_modelDetail);

            _unitOfWorkWrap.Commit();

            return _modelDetail.LINE_ID;
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="edit"></param>
        public void EditDetail(DTO.Edit.MultiPointCarryRuleDetailEditDTO edit)
        {
            CheckDetailRequired(edit);
            Init(edit.CARRY_RULE_ID);
            CheckExist();

            // The rule check runs first, then the detail is loaded by the composite key taken from
            // the DTO's CARRY_RULE_ID and LINE_ID.
            InitDetail(edit.CARRY_RULE_ID, edit.LINE_ID);
            WmsAutoMapper.Mapper.Map<DTO.Edit.MultiPointCarryRuleDetailEditDTO, multipoint_carry_rule_detail>(edit, _modelDetail);
            _infoService.AutoFillModelData(_modelDetail);
            _repo.Update(_modelDetail);

            _unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ruleId"></param>
        public void DeleteDetail(string ruleId, decimal lineId)
        {
            _repo.Delete<multipoint_carry_rule_detail>(ruleId, lineId);
            _unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ruleId"></param>
        public void DeleteDetail(string ruleId)
        {
            // Removes every line of the rule in one batch delete followed by one commit.
            _repo.BatchDelete<multipoint_carry_rule_detail>(c => c.CARRY_RULE_ID == ruleId);
            _unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// A lineId of 0, the default, builds a new detail tied to the rule instead of loading one;
        /// any other value loads the stored line by rule id and line id.
        /// </summary>
        private void InitDetail(string ruleId, decimal lineId = 0)
        {
            _ruleId = ruleId;
            _lineId = lineId;
            if (lineId == 0)
            {
                _modelDetail = new multipoint_carry_rule_detail { CARRY_RULE_ID = ruleId };
            }
            else
            {
                _modelDetail = GetDetail(ruleId, _lineId);
            }
        }

        private void CheckDetailRequired(DTO.Edit.MultiPointCarryRuleDetailEditDTO edit)
        {
            if (string.IsNullOrEmpty(edit.EQUIPMENT_CODE)) { throw new BusinessException(C.R("EQUIPMENT_CODE") + C.R("不能为空")); }
            if (string.IsNullOrEmpty(edit.DEVICE_TASK_TYPE)) { throw new BusinessException(C.R("DEVICE_TASK_TYPE") + C.R("不能为空")); }
        }
        #endregion

        #region tool

        /// <summary>
        /// 获取MaxLineId
        /// </summary>
        /// <returns></returns>
        public decimal GetMaxLineId(string ruleId)
        {
            Init(ruleId);
            // When no rule is loaded the result is 0, not 1.
            if (_model == null) { return 0; }

            return GenerateDetailMaxLineId();
        }

        private decimal? GetDetailMaxLineId()
        {
            // Sorts the rule's lines by LINE_ID descending and takes the first, which is the
            // highest line id, in one query.
            return _repo.GetQueryableByQuery<multipoint_carry_rule_detail>(n => n.CARRY_RULE_ID == _model.CARRY_RULE_ID)
                .OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID)
                .FirstOrDefault();
        }

        private decimal GenerateDetailMaxLineId()
        {
            // When the rule has no lines the query yields no value and the ?? 0 fallback makes the
            // next id 1; otherwise it is the highest plus one, so 5 gives 6.
            return (GetDetailMaxLineId() ?? 0) + 1;
        }
        #endregion
    }
}
