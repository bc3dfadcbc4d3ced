/*
 * Maintains early-warning rules: the rule header, its detail lines, its notice lines and notice
 * templates, plus paged searches over them. Most writes first check the DTO's required fields.
 * They then register the rule id in the shared rule cache and check against it whether the rule
 * exists, so the existence checks and the next-line-id queries read whichever rule was last
 * registered. New rows are mapped from the DTO, filled by AutoFillModelData and inserted through
 * the unit of work. Edits map the DTO onto the cached entity and update it.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Rule
{
	public class EarlyWarningRuleService : IEarlyWarningRuleService
	{
		private readonly CrudRepositoryBase repo;
		private readonly UnitOfWorkWrap<scmwmsContext> unitOfWork;
		private readonly ICacheEarlyWarningRuleRelatedData relatedData;
		private readonly BaseService baseService;

		/// <summary>
		/// A rule header needs its id, module, type and timer id; the first empty one throws.
		/// </summary>
		private void CheckRequired(EarlyWarningRuleEditDTO editDTO)
		{
			if (string.IsNullOrEmpty(editDTO.EARLY_WARNING_RULE_ID))
			{
				throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("EARLY_WARNING_RULE_ID")));
			}

			if (string.IsNullOrEmpty(editDTO.EARLY_WARNING_MODULE))
			{
				throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("EARLY_WARNING_MODULE")));
			}

			if (string.IsNullOrEmpty(editDTO.EARLY_WARNING_TYPE))
			{
				throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("EARLY_WARNING_TYPE")));
			}

			if (string.IsNullOrEmpty(editDTO.TIMER_ID))
			{
				throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("TIMER_ID")));
			}
		}

		/// <summary>
		/// A detail line only has to name its rule; whether that rule exists is checked later by
		/// CheckExist.
		/// </summary>
		private void CheckRequired(EarlyWarningRuleDetailEditDTO editDTO)
		{
			if (string.IsNullOrEmpty(editDTO.EARLY_WARNING_RULE_ID))
			{
				throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("EARLY_WARNING_RULE_ID")));
			}
		}

		private void CheckRequired(EarlyWarningRuleNoticeEditDTO editDTO)
		{
			if (string.IsNullOrEmpty(editDTO.EARLY_WARNING_RULE_ID))
			{
				throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("EARLY_WARNING_RULE_ID")));
			}

			if (string.IsNullOrEmpty(editDTO.NOTICE_MODE))
			{
				throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("NOTICE_MODE")));
			}

			if (string.IsNullOrEmpty(editDTO.NOTICE_FORM))
			{
				throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("NOTICE_FORM")));
			}

			if (string.IsNullOrEmpty(editDTO.NOTICE_TEMPLATE))
			{
				throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("NOTICE_TEMPLATE")));
			}
		}

		/// <summary>
		/// Templates carry no rule id, so this check and CreateNoticeTemplate never touch the rule
		/// cache.
		/// </summary>
		private void CheckRequired(EarlyWarningNoticeTemplateEditDTO editDTO)
		{
			if (string.IsNullOrEmpty(editDTO.NOTICE_TEMPLATE_ID))
			{
				throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("NOTICE_TEMPLATE_ID")));
			}

			if (string.IsNullOrEmpty(editDTO.NOTICE_TEMPLATE_NAME))
			{
				throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("NOTICE_TEMPLATE_NAME")));
			}

			if (string.IsNullOrEmpty(editDTO.EARLY_WARNING_MODULE))
			{
				throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("EARLY_WARNING_MODULE")));
			}

			if (string.IsNullOrEmpty(editDTO.EARLY_WARNING_TYPE))
			{
				throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("EARLY_WARNING_TYPE")));
			}
		}

		/// <summary>
		/// Relies on Init having registered the id: a cached rule for that id means the id is
		/// already taken.
		/// </summary>
		private void CheckAleadyExist()
		{
			if (this.relatedData.Get() != null)
			{
				throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("EARLY_WARNING_RULE_ID"), this.relatedData.RuleId));
			}
		}

		private void CheckExist()
		{
			if (this.relatedData.Get() == null)
			{
				throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("EARLY_WARNING_RULE_ID"), this.relatedData.RuleId));
			}
		}

		/// <summary>
		/// Looks the line up by its GUID; the message reports the DTO's LINE_ID instead.
		/// </summary>
		private void CheckDetailExist(EarlyWarningRuleDetailEditDTO editDTO)
		{
			if (this.relatedData.GetDetail(editDTO.GUID) == null)
			{
				throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("LINE_ID"), editDTO.LINE_ID));
			}
		}

		private void CheckNoticeExist(EarlyWarningRuleNoticeEditDTO editDTO)
		{
			if (this.relatedData.GetNotice(editDTO.GUID) == null)
			{
				throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("LINE_ID"), editDTO.LINE_ID));
			}
		}

		public EarlyWarningRuleService(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork, ICacheEarlyWarningRuleRelatedData relatedData, BaseService baseService)
		{
			this.repo = repo;
			this.unitOfWork = unitOfWork;
			this.relatedData = relatedData;
			this.baseService = baseService;
		}

		public void Init(string ruleId)
		{
			this.relatedData.Register(ruleId);
		}

		/// <summary>
		/// Order matters: required fields come first, so Init never gets an empty id, then
		/// registration, then the duplicate check. Returns the caller's rule id as the key.
		/// </summary>
		public string Create(EarlyWarningRuleEditDTO editDTO)
		{
			CheckRequired(editDTO);
			Init(editDTO.EARLY_WARNING_RULE_ID);
			CheckAleadyExist();
			SetDefault(editDTO);

			early_warning_rule entity = WmsAutoMapper.Mapper.Map<early_warning_rule>(editDTO);
			baseService.AutoFillModelData(entity);
			unitOfWork.Insert(entity);

			return entity.EARLY_WARNING_RULE_ID;
		}

		/// <summary>
		/// Any GUID or LINE_ID sent in the DTO is overwritten: the GUID is generated here, and the
		/// line id follows the highest existing one for the registered rule. Returns the new GUID.
		/// </summary>
		public string CreateDetail(EarlyWarningRuleDetailEditDTO editDTO)
		{
			CheckRequired(editDTO);
			Init(editDTO.EARLY_WARNING_RULE_ID);
			CheckExist();
			SetDefault(editDTO);
			editDTO.GUID = CommonMethod.GenerateGUID();
			editDTO.LINE_ID = GetDetailNextLineId();

			early_warning_rule_detail entity = WmsAutoMapper.Mapper.Map<early_warning_rule_detail>(editDTO);
			baseService.AutoFillModelData(entity);
			unitOfWork.Insert(entity);

			return editDTO.GUID;
		}

		/// <summary>
		/// Same flow as CreateDetail, but with no SetDefault step.
		/// </summary>
		public string CreateNotice(EarlyWarningRuleNoticeEditDTO editDTO)
		{
			CheckRequired(editDTO);
			Init(editDTO.EARLY_WARNING_RULE_ID);
			CheckExist();
			editDTO.GUID = CommonMethod.GenerateGUID();
			editDTO.LINE_ID = GetNoticeNextLineId();

			early_warning_rule_notice entity = WmsAutoMapper.Mapper.Map<early_warning_rule_notice>(editDTO);
			baseService.AutoFillModelData(entity);
			unitOfWork.Insert(entity);

			return editDTO.GUID;
		}

		/// <summary>
		/// Does not check for an existing template id; the caller's NOTICE_TEMPLATE_ID is returned
		/// as given.
		/// </summary>
		public string CreateNoticeTemplate(EarlyWarningNoticeTemplateEditDTO editDTO)
		{
			CheckRequired(editDTO);

			early_warning_notice_template entity = WmsAutoMapper.Mapper.Map<early_warning_notice_template>(editDTO);
			baseService.AutoFillModelData(entity);
			unitOfWork.Insert(entity);

			return editDTO.NOTICE_TEMPLATE_ID;
		}

		/// <summary>
		/// Removes the header by key, then every detail and notice line carrying the rule id, all
		/// through the repository rather than the unit of work.
		/// </summary>
		public void Delete(string ruleId)
		{
			repo.Delete<early_warning_rule>(ruleId);
			repo.Delete<early_warning_rule_detail>(x => x.EARLY_WARNING_RULE_ID == ruleId);
			repo.Delete<early_warning_rule_notice>(x => x.EARLY_WARNING_RULE_ID == ruleId);
		}

		public void DeleteDetail(string guid)
		{
			repo.Delete<early_warning_rule_detail>(guid);
		}

		public void DeleteNotice(string guid)
		{
			repo.Delete<early_warning_rule_notice>(guid);
		}

		/// <summary>
		/// The DTO is mapped onto the entity returned by the cache rather than onto a fresh one,
		/// and that entity is then updated.
		/// </summary>
		public void Edit(EarlyWarningRuleEditDTO editDTO)
		{
			CheckRequired(editDTO);
			Init(editDTO.EARLY_WARNING_RULE_ID);
			CheckExist();
			SetDefault(editDTO);

			early_warning_rule entity = this.relatedData.Get();
			WmsAutoMapper.Mapper.Map(editDTO, entity);
			baseService.AutoFillModelData(entity);
			unitOfWork.Update(entity);
		}

		/// <summary>
		/// Unlike Edit, this registers no rule; the line is found by its GUID alone.
		/// </summary>
		public void EditDetail(EarlyWarningRuleDetailEditDTO editDTO)
		{
			CheckRequired(editDTO);
			CheckDetailExist(editDTO);
			SetDefault((editDTO));

			early_warning_rule_detail entity = this.relatedData.GetDetail(editDTO.GUID);
			WmsAutoMapper.Mapper.Map(editDTO, entity);
			baseService.AutoFillModelData(entity);
			unitOfWork.Update(entity);
		}

		/// <summary>
		/// Notice lines get no SetDefault, matching CreateNotice.
		/// </summary>
		public void EditNotice(EarlyWarningRuleNoticeEditDTO editDTO)
		{
			CheckRequired(editDTO);
			CheckNoticeExist(editDTO);

			early_warning_rule_notice entity = this.relatedData.GetNotice(editDTO.GUID);
			WmsAutoMapper.Mapper.Map(editDTO, entity);
			baseService.AutoFillModelData(entity);
			unitOfWork.Update(entity);
		}

		public early_warning_rule_detail GetDetail(string guid)
		{
			return this.relatedData.GetDetail(guid);
		}

		/// <summary>
		/// ToList runs the paged query, so callers get a loaded list.
		/// </summary>
		public List<early_warning_rule> Search(SearchParameters search)
		{
			return repo.GetByPage<early_warning_rule>(search).ToList();
		}

		public List<early_warning_rule_detail> SearchDetail(SearchParameters search)
		{
			return repo.GetByPage<early_warning_rule_detail>(search).ToList();
		}

		public List<early_warning_rule_notice> SearchNotice(SearchParameters search)
		{
			return repo.GetByPage<early_warning_rule_notice>(search).ToList();
		}

		public List<early_warning_notice_template> SearchNoticeTemplate(SearchParameters search)
		{
			return repo.GetByPage<early_warning_notice_template>(search).ToList();
		}

		public List<early_warning_calc_field> SearchCalcField(SearchParameters search)
		{
			return repo.GetByPage<early_warning_calc_field>(search).ToList();
		}

		/// <summary>
		/// IS_ACTIVE is passed through ToEmptyConvert before mapping, on both create and edit of a
		/// rule.
		/// </summary>
		private void SetDefault(EarlyWarningRuleEditDTO editDTO)
		{
			editDTO.IS_ACTIVE = editDTO.IS_ACTIVE.ToEmptyConvert();
		}

		private void SetDefault(EarlyWarningRuleDetailEditDTO editDTO)
		{
			editDTO.IS_ACTIVE = editDTO.IS_ACTIVE.ToEmptyConvert();
		}

		public decimal GetDetailNextLineId()
		{
			return repo.GetQueryableByQuery<early_warning_rule_detail>(x => x.EARLY_WARNING_RULE_ID == this.relatedData.Get().EARLY_WARNING_RULE_ID).OrderByDescending(x => x.LINE_ID).Select(x => x.LINE_ID).FirstOrDefault() + 1;
		}

		/// <summary>
		/// Same numbering for notice lines, counted separately from detail lines.
		/// </summary>
		private decimal GetNoticeNextLineId()
		{
			return repo.GetQueryableByQuery<early_warning_rule_notice>(x => x.EARLY_WARNING_RULE_ID == this.relatedData.Get().EARLY_WARNING_RULE_ID).OrderByDescending(x => x.LINE_ID).Select(x => x.LINE_ID).FirstOrDefault() + 1;
		}
	}
}
