/*
 * Maintains destination location rules, their numbered detail lines and the sort entries that hang
 * off one detail line. Writes go to three repositories, while the current state used for checks is
 * read from a shared related-data object that Init points at one rule id. Most writing methods
 * validate required fields, call Init, check existence, map the DTO to an entity with AutoMapper
 * and persist it. New detail line numbers are the highest existing LINE_ID plus one, cached per
 * rule in _maxLineId. The Get and Search methods query the repositories directly and never touch
 * the registered rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache.Rule;
using SCM.WMS7.Service.Common.Repository;

namespace SCM.WMS7.Service.Setting.DestinationLocRule
{
    public class DestinationLocRuleProcessService : IDestinationLocRuleProcessService
    {
        #region Variable

        private IDestinationLocRuleRepository _repository;
        private IDestinationLocRuleDetailRepository _detailRepository;
        private IDestinationLocRuleDetailSortRepository _detailSortRepository;
        private IDestinationLocRuleRelatedData _relatedData;
        /// <summary>
        /// Null means the next line number has not been worked out yet for the currently registered
        /// rule.
        /// </summary>
        private decimal? _maxLineId;

        #endregion

        #region Constructor
        public DestinationLocRuleProcessService(
            IDestinationLocRuleRepository repository,
            IDestinationLocRuleDetailRepository detailRepository,
            IDestinationLocRuleDetailSortRepository detailSortRepository,
            IDestinationLocRuleRelatedData relatedData)
        {
            _repository = repository;
            _detailRepository = detailRepository;
            _detailSortRepository = detailSortRepository;
            _relatedData = relatedData;
        }

        #endregion

        #region Attribute

        /// <summary>
        /// Computed on first read and cached in _maxLineId until Init registers another rule;
        /// CreateDetail moves it on by one, so the next detail of the same rule gets the next number.
        /// </summary>
        public decimal MaxLineId
        {
            get
            {
                if (_maxLineId == null)
                {
                    _maxLineId = GenerateLineId();
                }
                return CommonMethod.GetDecValue(_maxLineId);
            }
        }

        #endregion

        #region Init

        /// <summary>
        /// Clears the cached line number only when the rule id changes, so repeated calls for the
        /// same rule keep CreateDetail's running counter. Every check and lookup below reads the
        /// rule registered here, so Init must run before them.
        /// </summary>
        public void Init(string ruleId)
        {
            // The comparison has to read RuleId before Register replaces it.
            if (ruleId != _relatedData.RuleId)
                _maxLineId = null;
            _relatedData.Register(ruleId, null);
        }

        #endregion

        #region Check

        /// <summary>
        /// Whitespace-only values count as missing, and the checks run in field order, so only the
        /// first missing field is reported in the BusinessException.
        /// </summary>
        private void CheckRequired(DTO.Edit.DestinationLocRuleEditDTO entity)
        {
            if (string.IsNullOrWhiteSpace(entity.DESTINATION_LOC_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), "DESTINATION_LOC_RULE_ID"));
            }
            if (string.IsNullOrWhiteSpace(entity.DESTINATION_LOC_RULE_NAME))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), "DESTINATION_LOC_RULE_NAME"));
            }
            if (string.IsNullOrWhiteSpace(entity.DESTINATION_LOC_TYPE))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), "DESTINATION_LOC_TYPE"));
            }
            if (string.IsNullOrWhiteSpace(entity.TASK_SOURCE))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), "TASK_SOURCE"));
            }
        }
        /// <summary>
        /// Unlike the rule version, this one also passes the field name through C.R.
        /// </summary>
        private void CheckRequired(DTO.Edit.DestinationLocRuleDetailEditDTO entity)
        {
            if (string.IsNullOrWhiteSpace(entity.DESTINATION_LOC_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("DESTINATION_LOC_RULE_ID")));
            }
            if (string.IsNullOrWhiteSpace(entity.IMPLEMENTATION_METHOD))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("IMPLEMENTATION_METHOD")));
            }
        }

        /// <summary>
        /// A non-null GetOrder result means the registered rule id is already stored, so Create
        /// refuses to insert a duplicate.
        /// </summary>
        private void CheckAlreadyExists()
        {
            if (_relatedData.GetOrder() != null)
            {
                throw new BusinessException(string.Format(C.R("目的位规则:[{0}],已存在"), _relatedData.RuleId));
            }
        }
        private void CheckExists()
        {
            if (_relatedData.GetOrder() == null)
            {
                throw new BusinessException(string.Format(C.R("目的位规则:[{0}],不存在或已删除"), _relatedData.RuleId));
            }
        }
        private void CheckDetailExists(string guid)
        {
            if (_relatedData.GetDetail(guid) == null)
            {
                throw new BusinessException(string.Format(C.R("目的位规则:[{0}],明细:[{1}]不存在或已删除"), _relatedData.RuleId, guid));
            }
        }
        #endregion


        #region Rule

        #region Create

        /// <summary>
        /// CheckRequired runs first so a blank id is never registered, and Init must come before
        /// CheckAlreadyExists because that check reads the registered rule. Returns the id taken
        /// from the mapped entity.
        /// </summary>
        public string Create(DTO.Edit.DestinationLocRuleEditDTO entity)
        {
            CheckRequired(entity);
            Init(entity.DESTINATION_LOC_RULE_ID);
            CheckAlreadyExists();
            SetDefault(entity);
            var data = WmsAutoMapper.Mapper.Map<DTO.Edit.DestinationLocRuleEditDTO, destination_loc_rule>(entity, new destination_loc_rule());
            data.ResetRecordInfo();
            _repository.Insert(data);
            return data.DESTINATION_LOC_RULE_ID;
        }
        #endregion

        #region Edit

        public void Edit(DTO.Edit.DestinationLocRuleEditDTO entity)
        {
            CheckRequired(entity);
            Init(entity.DESTINATION_LOC_RULE_ID);
            CheckExists();
            SetDefault(entity);
            // Maps onto the entity loaded by GetOrder rather than a new one, so the Update call
            // targets the stored row.
            var data = WmsAutoMapper.Mapper.Map<DTO.Edit.DestinationLocRuleEditDTO, destination_loc_rule>(entity, _relatedData.GetOrder());

            _repository.Update(data);
        }
        private void SetDefault(DTO.Edit.DestinationLocRuleEditDTO entity)
        {
            // Applied before mapping so the entity receives the converted IS_ACTIVE value.
            entity.IS_ACTIVE = StringHelper.ToEmptyConvert(entity.IS_ACTIVE);
        }
        #endregion
         
         

        #region Delete

        public void Delete(string ruleId)
        {
            Init(ruleId);
            CheckExists();
            // CheckExists above guarantees GetOrder is non-null here.
            _repository.Delete(_relatedData.GetOrder());
        }

        #endregion



        #endregion

        #region RuleDetail

        #region Create

        public string CreateDetail(DTO.Edit.DestinationLocRuleDetailEditDTO detailEntity)
        {
            CheckRequired(detailEntity);
            Init(detailEntity.DESTINATION_LOC_RULE_ID);
            CheckExists();
            SetDefault(detailEntity);
            var data = WmsAutoMapper.Mapper.Map<DTO.Edit.DestinationLocRuleDetailEditDTO, destination_loc_rule_detail>(detailEntity, new destination_loc_rule_detail());
            // The GUID is always generated here, whatever the DTO carried, and is returned as the
            // new detail's key.
            data.GUID = CommonMethod.GenerateGUID();
            data.LINE_ID = MaxLineId;
            // Advances the cache so that consecutive inserts in the same session do not reuse a
            // number before the new row shows up in GetDetails.
            _maxLineId = data.LINE_ID + 1;
            data.ResetRecordInfo();
            _detailRepository.Insert(data);
            return data.GUID;
        }

        #endregion

        #region Edit

        /// <summary>
        /// CheckDetailExists runs before GetDetail so the mapping never receives a null target.
        /// </summary>
        public void EditDetail(DTO.Edit.DestinationLocRuleDetailEditDTO detailEntity)
        {
            CheckRequired(detailEntity);
            Init(detailEntity.DESTINATION_LOC_RULE_ID);
            CheckExists();
            CheckDetailExists(detailEntity.GUID);
            SetDefault(detailEntity);
            var entity = _relatedData.GetDetail(detailEntity.GUID);
            // Maps onto the loaded detail, so GUID and LINE_ID stay those of the stored row unless
            // the DTO mapping sets them.
            var data = WmsAutoMapper.Mapper.Map<DTO.Edit.DestinationLocRuleDetailEditDTO, destination_loc_rule_detail>(detailEntity, entity);
            _detailRepository.Update(data);
        }
        private void SetDefault(DTO.Edit.DestinationLocRuleDetailEditDTO entity)
        {
            entity.IS_ACTIVE = StringHelper.ToEmptyConvert(entity.IS_ACTIVE);
        }
        #endregion
         
        #region Delete

        public void DeleteDetail(string ruleId, string guid)
        {
            Init(ruleId);
            CheckExists();
            CheckDetailExists(guid);
            // Fetched again after the existence check. Deletes only the detail row, and sort
            // entries for its line are not touched here.
            var entity = _relatedData.GetDetail(guid);
            _detailRepository.Delete(entity);
        }
        #endregion

        #region Private

        private decimal GenerateLineId()
        {
            return _relatedData.GetDetails().Select(x => x.LINE_ID).OrderByDescending(x => x).FirstOrDefault() + 1;
        }
        #endregion

        #endregion


        #region RuleDetailSort

        #region Create

        /// <summary>
        /// Each entry gets a fresh GUID and has its rule id and line id overwritten with the
        /// arguments, which mutates the caller's DTOs. An empty list inserts nothing. lineId is
        /// used as given.
        /// </summary>
        public void CreateDetailSort(string ruleId, decimal lineId, List<DTO.Edit.DestinationLocRuleSortEditDTO> detailSortEntitys)
        {
            Init(ruleId);
            CheckExists();
         
            foreach (var sortEntity in detailSortEntitys)
            {
                sortEntity.GUID = CommonMethod.GenerateGUID();
                sortEntity.DESTINATION_LOC_RULE_ID = ruleId;
                sortEntity.LINE_ID = lineId;
                var data = WmsAutoMapper.Mapper.Map<DTO.Edit.DestinationLocRuleSortEditDTO, destination_loc_rule_sort>(sortEntity, new destination_loc_rule_sort());
                _detailSortRepository.Insert(data);
            }
        }

        #endregion
         
        #region Delete

        /// <summary>
        /// Removes every sort entry that the registered rule holds for this line, in one batch.
        /// </summary>
        public void DeleteDetailSort(string ruleId, decimal lineId)
        {
            Init(ruleId);
            var entitys = _relatedData.GetDetailSorts(lineId);
            _detailSortRepository.BatchDelete(entitys);
        }

        #endregion

        #endregion


        #region Enabled
        /// <summary>
        /// Calls no Init, so CheckExists and GetDetail work against whichever rule this instance
        /// last registered. The caller must call Init, or another method that calls it, with the
        /// matching rule id first.
        /// </summary>
        public void UpdateRuleDetailEnableTag(string guid, string isActive)
        {
            CheckExists();
            CheckDetailExists(guid);
            var entity = _relatedData.GetDetail(guid);
            // Stores isActive as passed. SetDefault's conversion is not applied on this path.
            entity.IS_ACTIVE = isActive;
            _detailRepository.Update(entity);
        }
        #endregion

        #region Get
        /// <summary>
        /// Returns the repository result directly, with no existence check.
        /// </summary>
        public destination_loc_rule Get(string ruleId)
        {
            return _repository.GetByID(ruleId);
        }
        public destination_loc_rule_detail GetDetail(string guid)
        {
            return _detailRepository.GetByID(guid);
        }
        public List<destination_loc_rule_detail> GetDetails(string ruleId)
        {
            // Filters only by rule id, so all lines of the rule are returned.
            return _detailRepository.GetByQuery(x => x.DESTINATION_LOC_RULE_ID == ruleId, false);
        }
        public List<destination_loc_rule_sort> GetDetailSorts(string ruleId, decimal lineId)
        {
            // Returns the sort entries of one detail line, matched on both rule id and line id.
            return _detailSortRepository.GetByQuery(x => x.DESTINATION_LOC_RULE_ID == ruleId && x.LINE_ID == lineId, false);
        }
        #endregion

        #region Search

        /// <summary>
        /// Paging and filtering are decided entirely by searchParameters and handled in the
        /// repository.
        /// </summary>
        public List<destination_loc_rule> Search(SearchParameters searchParameters)
        {
            return _repository.GetByPage(searchParameters, false);
        }
        public List<destination_loc_rule_detail> SearchDetails(SearchParameters searchParameters)
        {
            return _detailRepository.GetByPage(searchParameters, false);
        }

        public List<destination_loc_rule_sort> SearchDetailSorts(SearchParameters searchParameters)
        {
            return _detailSortRepository.GetByPage(searchParameters, false);
        }
        #endregion
    }
}
