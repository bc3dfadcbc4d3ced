/*
 * Manages system code types (sys_code) and their detail rows (sys_code_detail): lookup, paged
 * queries, saving, deleting, sync from an entry system, and bulk import. Detail saves and deletes
 * check the SYS-10045 setting; when it is "Y" they repeat the change in each of the login user's
 * warehouses through child containers, otherwise they act once through BaseDataServiceEx. New
 * detail rows get SEQ_NO as the current maximum plus 10. Import keeps the current code type in the
 * shared SysCodeDto property, so Init must run before the checks that read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using SCM.RoleManage.DTO;
using SCM.Contract.RoleManage.IService.Proxy;

namespace SCM.WMS7.Service
{
	/// <summary>
	/// 系统代码类型表服务实现
	/// </summary>
	public class SysCodeService : BaseService, ISysCodeService
	{
		/// <summary>
		/// Shared data helper used for the single-database paths of every CRUD method here.
		/// </summary>
		private BaseDataServiceEx _baseDataEx;
		/// <summary>
		/// Work context from the constructor; used for auto-fill, cache refresh in single-database
		/// mode, and Search.
		/// </summary>
		private IWmsWorkContext _unity;

		public SysCodeService(BaseDataServiceEx baseDataEx, IWmsWorkContext unity)
		{
			_baseDataEx = baseDataEx;
			_unity = unity;
		}

		/// <summary>
		/// Fills audit and default fields on a model, first through CommonMethod with the injected
		/// work context, then through the base service.
		/// </summary>
		public void AutoFillModelData<T>(T oraModel)
		{
			CommonMethod.AutoFillModelData(oraModel, _unity);
			base.AutoFillModelData(oraModel);
		}

		/// <summary>
		///  删除系统代码类型单据，根据主键
		/// </summary>
		/// <param name="keyValue"></param>
		/// <returns></returns>
		public bool DeleteSysCodeById(params object[] keyValue)
		{
			// Always returns true; a failing delete surfaces as an exception from the helper, not
			// as false.
			_baseDataEx.Delete<sys_code>(keyValue);
			return true;
		}
		/// <summary>
		/// 获取系统代码类型对象根据条件
		/// </summary>
		/// <returns></returns>
		public SysCodeEditDTO GetSysCodeEditDTOById(params object[] keyValue)
		{
			return _baseDataEx.GetEditModel<sys_code, SysCodeEditDTO>(keyValue);
		}
		/// <summary>
		/// 获取系统代码明细实体根据条件
		/// </summary>
		/// <returns></returns>
		public SysCodeDetailEditDTO GetSysCodeDetailEditDTOById(params object[] keyValue)
		{
			return _baseDataEx.GetEditModel<sys_code_detail, SysCodeDetailEditDTO>(keyValue);
		}
		/// <summary>
		///  删除系统代码明细单据，根据主键
		/// </summary>
		/// <param name="keyValues"></param>
		/// <returns></returns>
		public bool DeleteSysCodeDetailById(List<object[]> keyValues)
		{
			// SYS-10045 equal to "Y" switches to the per-warehouse path; a missing setting or any
			// other value, including "y", uses the single delete below.
			IWmsWorkContext unity = UnityTool.GetUnityContainer();
			var setting = CacheMethod.GetSysSetting("SYS-10045", unity);
			bool haveMCType = false;
			if (setting != null && !string.IsNullOrEmpty(setting.VALUE))
			{
				haveMCType = ("Y").Equals(setting.VALUE);
			}
			if (haveMCType)
			{
				var user = UserContext.GetLoginUser();
				// Every warehouse the user can access is included; unlike SaveSysCodeDetail,
				// third-party warehouses are not filtered out here.
				var userWhs = SCM.Contract.RoleManage.IService.Proxy.UserInfoServiceProxy.GetInstance().GetWmsWareHouses(user.UserID);
				foreach (var item in userWhs)
				{
					// Each warehouse gets its own child container, disposed after its commit, so
					// each repository and unit of work is scoped to one warehouse.
					using (var childContainer = UnityTool.GetCreateChildContainer(item))
					{
						var childCtx = childContainer.WorkContext as IWmsWorkContext;
						CrudRepositoryBase rep = childCtx.Resolve<CrudRepositoryBase>();
						foreach (var keys in keyValues)
						{
							// Each key array is read as [type, code]; both parts are turned into
							// strings before the composite-key delete.
							rep.Delete<sys_code_detail>(new object[] { keys[0].ToString(), keys[1].ToString() });
						}
						// Deletes are committed one warehouse at a time, so a failure in a later
						// warehouse leaves earlier warehouses already committed.
						childCtx.Resolve<UnitOfWork<scmwmsContext>>().Commit();
						//清缓存;
						CacheMethod.ClearCache<sys_code_detail>();
					}
				}

			}
			else
			{
				// Single-database mode hands the whole key list to the helper in one call.
				_baseDataEx.Delete<sys_code_detail>(keyValues);
			}
			return true;
		}
		/// <summary>
		/// 系统代码类型数据集
		/// </summary>
		/// <param name="seachParameters"></param>
		/// <returns></returns>
		public List<SysCodeQueryDTO> GetSysCodeQueryDTOByParam(SearchParameters seachParameters)
		{
			// Uses the same "PC" query mode as the detail query.
			return _baseDataEx.GetQueryModeList<sys_code, SysCodeQueryDTO>(seachParameters, "", null, "PC");
		}

		/// <summary>
		/// 保存系统代码类型
		/// </summary>
		/// <param name="SysCodeDto"></param>
		/// <returns></returns>
		public bool SaveSysCode(SysCodeEditDTO SysCodeDto)
		{
			// SYS_CODE_TYPE is passed as the primary key to save under.
			_baseDataEx.SaveModel<sys_code, SysCodeEditDTO>(SysCodeDto, SysCodeDto.SYS_CODE_TYPE);
			return true;
		}
		/// <summary>
		/// 保存系统代码明细
		/// </summary>
		/// <param name="sysCodeDetailDto"></param>
		/// <returns></returns>
		public bool SaveSysCodeDetail(SysCodeDetailEditDTO sysCodeDetailDto)
		{
			// Same SYS-10045 switch as the delete: "Y" saves into every non-third-party warehouse,
			// anything else saves once.
			IWmsWorkContext unity = UnityTool.GetUnityContainer();
			var setting = CacheMethod.GetSysSetting("SYS-10045", unity);
			bool haveMCType = false;
			if (setting != null && !string.IsNullOrEmpty(setting.VALUE))
			{
				haveMCType = ("Y").Equals(setting.VALUE);
			}
			if (haveMCType)
			{
				var user = UserContext.GetLoginUser();
				var userWhs = SCM.Contract.RoleManage.IService.Proxy.UserInfoServiceProxy.GetInstance().GetWmsWareHouses(user.UserID);
				// Drops warehouses listed in the third-party configuration before the loop.
				userWhs = ExcludeThirdWh(userWhs);
				foreach (var item in userWhs)
				{
					using (var childContainer = UnityTool.GetCreateChildContainer(item))
					{
						var childCtx = childContainer.WorkContext as IWmsWorkContext;
						CrudRepository<sys_code_detail> rep = childCtx.Resolve<CrudRepository<sys_code_detail>>();
						UnitOfWork<scmwmsContext> uow = childCtx.Resolve<UnitOfWork<scmwmsContext>>();
						var _whCfgDataEx = childCtx.Resolve<WHConfigQueryDTO>();
						//保存
						var syscodedetailId = rep.GetByID(sysCodeDetailDto.SYS_CODE_TYPE, sysCodeDetailDto.SYS_CODE);
						// Reads every row of this type, inactive ones included, so a new SEQ_NO
						// goes after all of them.
						var sysdetailList = rep.GetByQuery(c => c.SYS_CODE_TYPE.Equals(sysCodeDetailDto.SYS_CODE_TYPE));

						//判断是否第一次添加系统代码,计算序号;
						if (syscodedetailId == null)
						{
							syscodedetailId = new sys_code_detail();
							decimal seqno = 10;
							if (sysdetailList.Count != 0)
							{
								seqno = sysdetailList.Max(n => n.SEQ_NO) + 10;
							}
							// SEQ_NO is written back onto the caller's DTO, so warehouses later in
							// the loop map this value too, whether they insert or update.
							sysCodeDetailDto.SEQ_NO = seqno;
							//直接将DTO赋种到Model上，新增到数据库
							AutoMapperTool.Map(sysCodeDetailDto, syscodedetailId);
							AutoFillModelData<sys_code_detail>(syscodedetailId);
							rep.Insert(syscodedetailId);
						}
						else//已存在则修改;
						{
							// Update case: every mapped DTO field, SEQ_NO included, overwrites the
							// stored row.
							AutoMapperTool.Map(sysCodeDetailDto, syscodedetailId);
							AutoFillModelData<sys_code_detail>(syscodedetailId);
							rep.Update(syscodedetailId);
						}
						// Commits before the cache is cleared so reloads see the new data.
						uow.Commit();
						//清缓存;
						CacheMethod.ClearCache<sys_code_detail>();
						// Failure to refresh the detail time stamp is only logged at debug level;
						// the save has already been committed and the method still returns true.
						try
						{
							childCtx.Resolve<CacheManagerEx>().SetSysCodeDetailTimeSpan();
						}
						catch (Exception ex)
						{
							LogEx.LogDebug(ex.Message);
						}
					}
				}
			}
			else
			{
				// Single-database save keyed by (SYS_CODE_TYPE, SYS_CODE); SEQ_NO is whatever the
				// DTO carries, with no max-plus-10 step.
				_baseDataEx.SaveModel<sys_code_detail, SysCodeDetailEditDTO>(sysCodeDetailDto, sysCodeDetailDto.SYS_CODE_TYPE, sysCodeDetailDto.SYS_CODE);
				try
				{
					_unity.Resolve<CacheManagerEx>().SetSysCodeDetailTimeSpan();
				}
				catch (Exception ex)
				{
					LogEx.LogDebug(ex.Message);
				}
			}
			return true;
		}

		/// <summary>
		/// Returns the list unchanged when no third-party warehouse configuration exists; otherwise
		/// removes warehouses whose WH_GID matches a configured one.
		/// </summary>
		private List<DTO_WMS_WAREHOUSE_INFO> ExcludeThirdWh(List<DTO_WMS_WAREHOUSE_INFO> whs)
		{
			List<WHConfigQueryDTO> _whCfgList = CommonMethod.GetThridWhconfigs();
			if (StringHelper.IsEmpty(_whCfgList))
			{
				return whs;
			}
			else
			{
				var thridWhGids = _whCfgList.Select(x => x.WH_GID).ToList();
				return whs.Where(x => !thridWhGids.Contains(x.WH_GID)).ToList();
			}
		}
		/// <summary>
		/// 系统代码明细数据集
		/// </summary>
		/// <param name="seachParameters"></param>
		/// <returns></returns>
		public List<SysCodeDetailQueryDTO> GetSysCodeDetailQueryDTOByParam(SearchParameters seachParameters)
		{
			// Adds an IS_ACTIVE = "Y" filter only when the caller gave no IS_ACTIVE condition, so
			// inactive codes are hidden by default but can be asked for explicitly.
			if (seachParameters?.QueryModel?.Items?.Find(d => d.Field == "IS_ACTIVE") == null)
			{
				seachParameters.QueryModel?.Items.Add(new ConditionItem
				{
					Field = "IS_ACTIVE",
					Method = QueryMethod.EqualTo,
					Value = "Y"
				});
			}
			return _baseDataEx.GetQueryModeList<sys_code_detail, SysCodeDetailQueryDTO>(seachParameters, "", null, "PC");
		}

		// ==== 扩展 ====
		/// <summary>
		/// 只用于入口系统同步系统代码,
		/// </summary>
		/// <param name="syscodedetail"></param>
		/// <param name="unity"></param>
		/// <param name="whgid"></param>
		/// <returns></returns>
		public SyncResult SaveSyscode(SysCodeDetailEditDTO syscodedetail, IWmsWorkContext unity, string whgid)
		{
			// Entry-system sync for one detail; each rule failure comes back as IS_OK "N" with a
			// message instead of an exception.
			syscodedetail = syscodedetail.ToConvertValue<SysCodeDetailEditDTO>(false, 5);
			var codetype = syscodedetail.SYS_CODE_TYPE;
			var code = syscodedetail.SYS_CODE;
			var deccn = syscodedetail.SYS_CODE_DESCR_CH;
			var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
			var rep = unity.Resolve<CrudRepositoryBase>();
			// The code type must exist and allow new details (IS_NEW "Y"), or the detail is
			// rejected.
			sys_code sys = rep.Get<sys_code>(c => c.SYS_CODE_TYPE.Equals(codetype));
			if (sys == null)
			{
				return new SyncResult
				{
					IS_OK = "N",
					ERROR_MSG = C.R("Setting_000687") + "【" + codetype + "】" + C.R("Setting_000687")
				};
			}
			if (sys.IS_NEW != "Y")
			{
				return new SyncResult
				{
					IS_OK = "N",
					ERROR_MSG = C.R("Setting_000687") + "【" + codetype + "】" + C.R("Setting_000688")
				};
			}
			// Only active rows are read; a code matching an active row is rejected as existing,
			// while one matching only an inactive row passes on.
			var details = rep.GetByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE.Equals(codetype) && c.IS_ACTIVE.Equals("Y"));
			if (details.Any(n => n.SYS_CODE == code))
			{
				return new SyncResult
				{
					IS_OK = "N",
					ERROR_MSG = C.R("Setting_000687") + "【" + codetype + "】" + C.R("Setting_000689") + "【" + code + "】" + C.R("Review_000627")
				};
			}
			decimal seqno = 0;
			// SEQ_NO is the largest active SEQ_NO plus 10, or 10 when the type has no active rows.
			if (details is null || !details.Any())
			{
				seqno = 10;
			}
			else
			{
				seqno = details.Max(n => n.SEQ_NO) + 10;
			}
			syscodedetail.SEQ_NO = seqno;
			// A blank IS_ACTIVE defaults to "Y"; IS_SYS_CREATED is always forced to "N" for synced
			// codes.
			syscodedetail.IS_ACTIVE = !string.IsNullOrEmpty(syscodedetail.IS_ACTIVE) ? syscodedetail.IS_ACTIVE : "Y";
			syscodedetail.IS_SYS_CREATED = "N";
			// Any exception from auto-fill or the save is caught and returned as ERROR_MSG, so the
			// caller gets a result for every input.
			try
			{
				AutoFillModelData(syscodedetail);
				_baseDataEx.SaveModel<sys_code_detail, SysCodeDetailEditDTO>(syscodedetail, syscodedetail.SYS_CODE_TYPE, syscodedetail.SYS_CODE);
				return new SyncResult
				{
					IS_OK = "Y",
					OTHER_INFO = C.R("Setting_000690") + "【" + whgid + "】" + C.R("Setting_000687") + "【" + codetype + "】" + C.R("Setting_000691") + "【" + code + "】" + C.R("Setting_000692")
				};
			}
			catch (Exception ex)
			{
				return new SyncResult
				{
					IS_OK = "N",
					ERROR_MSG = ex.Message
				};
			}
		}
		/// <summary>
		/// Batch sync: reads the active details of all distinct types in one query and gives that
		/// same list, not refreshed between saves, to every item.
		/// </summary>
		public List<SyncResult> SaveSyscodes(List<SysCodeDetailEditDTO> syscodedetails, IWmsWorkContext unity, string whgid)
		{
			var results = new List<SyncResult>();
			var rep = unity.Resolve<CrudRepositoryBase>();
			var codetypes = syscodedetails.Select(d => d.SYS_CODE_TYPE).Distinct();
			var sysdetailList = rep.GetByQuery<sys_code_detail>(c => codetypes.Contains(c.SYS_CODE_TYPE) && c.IS_ACTIVE.Equals("Y"));
			syscodedetails.ForEach(d =>
			{
				results.Add(SaveSyscodeNew(d, unity, whgid, sysdetailList));
			});
			return results;
		}
		/// <summary>
		/// Like SaveSyscode, but only checks that the type exists; it accepts codes already
		/// present, and both IS_NEW and duplicate checks are skipped.
		/// </summary>
		public SyncResult SaveSyscodeNew(SysCodeDetailEditDTO syscodedetail, IWmsWorkContext unity, string whgid, List<sys_code_detail> details)
		{
			syscodedetail = syscodedetail.ToConvertValue<SysCodeDetailEditDTO>(false, 5);
			var codetype = syscodedetail.SYS_CODE_TYPE;
			var code = syscodedetail.SYS_CODE;
			var deccn = syscodedetail.SYS_CODE_DESCR_CH;
			var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
			var rep = unity.Resolve<CrudRepositoryBase>();
			//验证组存在
			if (rep.Get<sys_code>(c => c.SYS_CODE_TYPE.Equals(codetype)) == null)
			{
				return new SyncResult
				{
					IS_OK = "N",
					ERROR_MSG = C.R("Setting_000687") + "【" + codetype + "】" + C.R("Setting_000687")
				};
			}
			decimal seqno = 0;
			// SEQ_NO comes from the highest SEQ_NO in the passed list, which can hold rows of
			// several code types, plus 10; 10 when the list is null or empty.
			if (details is null || !details.Any())
			{
				seqno = 10;
			}
			else
			{
				seqno = details.Max(n => n.SEQ_NO) + 10;
			}
			// For a code already in the list, the stored English description, resource key and
			// IS_SYS_CREATED are kept rather than taken from the incoming DTO.
			var detail = details != null ? details.FirstOrDefault(n => n.SYS_CODE_TYPE == codetype && n.SYS_CODE == code) : null;
			if (detail != null)
			{
				syscodedetail.SYS_CODE_DESCR_EN = detail.SYS_CODE_DESCR_EN;
				syscodedetail.RESOURCE_KEY = detail.RESOURCE_KEY;
				syscodedetail.IS_SYS_CREATED = detail.IS_SYS_CREATED;
			}
			syscodedetail.SEQ_NO = seqno;
			syscodedetail.IS_ACTIVE = !string.IsNullOrEmpty(syscodedetail.IS_ACTIVE) ? syscodedetail.IS_ACTIVE : "Y";
			try
			{
				AutoFillModelData(syscodedetail);
				_baseDataEx.SaveModel<sys_code_detail, SysCodeDetailEditDTO>(syscodedetail, syscodedetail.SYS_CODE_TYPE, syscodedetail.SYS_CODE);
				return new SyncResult
				{
					IS_OK = "Y",
					OTHER_INFO = C.R("Setting_000690") + "【" + whgid + "】" + C.R("Setting_000687") + "【" + codetype + "】" + C.R("Setting_000691") + "【" + code + "】" + C.R("Setting_000692")
				};
			}
			catch (Exception ex)
			{
				return new SyncResult
				{
					IS_OK = "N",
					ERROR_MSG = ex.Message
				};
			}
		}

		/// <summary>
		/// 导入系统代码时,验证系统代码类型是否存在
		/// </summary>
		/// <param name="codeType"></param>
		private void CheckCodeExist(string codeType)
		{
			// Reads the type that Init loaded; codeType is used only in the message.
			if (SysCodeDto == null)
			{
				throw new BusinessException(string.Format(C.R("{0}[{1}]不存在"), C.R("SYS_CODE_TYPE"), codeType));
			}
		}
		/// <summary>
		/// 导入系统代码时,验证系统代码是否可以导入
		/// </summary>
		private void CheckCanAddDetail()
		{
			// Requires CheckCodeExist to have passed first, since SysCodeDto is dereferenced here.
			if (SysCodeDto.IS_NEW != "Y")
			{
				throw new BusinessException(string.Format(C.R("{0}[{1}]不允许新增代码明细"), C.R("SYS_CODE_TYPE"), SysCodeDto.SYS_CODE_TYPE));
			}
		}
		/// <summary>
		/// 导入系统代码时,验证代码字段不能为空
		/// </summary>
		/// <param name="detailDto"></param>
		private void CheckCodeDetailRequired(SysCodeDetailEditDTO detailDto)
		{
			if (string.IsNullOrEmpty(detailDto.SYS_CODE_TYPE))
			{
				throw new BusinessException(C.R("SYS_CODE_TYPE") + C.R("不能为空"));
			}
			if (string.IsNullOrEmpty(detailDto.SYS_CODE))
			{
				throw new BusinessException(C.R("SYS_CODE") + C.R("不能为空"));
			}

		}
		/// <summary>
		/// 导入系统代码时,设置默认值
		/// </summary>
		/// <param name="detailDto"></param>
		private void SetDefaultData(SysCodeDetailEditDTO detailDto)
		{
			// Fills only blank flags: IS_ACTIVE becomes "Y" and IS_SYS_CREATED becomes "N"; values
			// already given are kept.
			if (string.IsNullOrEmpty(detailDto.IS_ACTIVE))
			{
				detailDto.IS_ACTIVE = "Y";
			}
			if (string.IsNullOrEmpty(detailDto.IS_SYS_CREATED))
			{
				detailDto.IS_SYS_CREATED = "N";
			}
		}
		/// <summary>
		/// 导入系统代码
		/// </summary>
		/// <param name="datas"></param>
		/// <returns></returns>
		public List<SyncResult> ImportSysCodeDetail(List<ImportSysCodeDetailDTO> datas)
		{
			// Only failed rows are added to the result; an empty list means every row was saved.
			List<SyncResult> dtos = new List<SyncResult>();
			List<SysCodeDetailEditDTO> saveData = BuildSaveSysCodeDetailData(datas);
			// Loads all referenced code types in batches up front, so the loop does no per-row
			// type query.
			List<SysCodeQueryDTO> sysCodeDto = InitSysCode(datas);
			foreach (SysCodeDetailEditDTO item in saveData)
			{
				// The original import row is found again by (type, code) to attach to an error;
				// duplicate rows resolve to the first match.
				ImportSysCodeDetailDTO dto = datas.FirstOrDefault(c => c.SYS_CODE_TYPE == item.SYS_CODE_TYPE && c.SYS_CODE == item.SYS_CODE);
				try
				{
					// Order matters: Init sets SysCodeDto, the checks read it, then defaults are
					// applied, then the row is saved through the same per-warehouse logic as a
					// manual save.
					Init(sysCodeDto.FirstOrDefault(c => c.SYS_CODE_TYPE == item.SYS_CODE_TYPE));
					CheckCodeExist(item.SYS_CODE_TYPE);
					CheckCanAddDetail();
					CheckCodeDetailRequired(item);
					SetDefaultData(item);
					SaveSysCodeDetail(item);
				}
				catch (Exception ex)
				{
					dtos.Add(new SyncResult { DATA = dto, ERROR_MSG = ex.Message, IS_OK = "N" });
				}
			}
			return dtos;
		}
		/// <summary>
		/// 系统代码类型
		/// </summary>
		SysCodeQueryDTO SysCodeDto { get; set; }

		/// <summary>
		/// Sets the per-instance state that CheckCodeExist and CheckCanAddDetail read.
		/// </summary>
		private void Init(SysCodeQueryDTO dto)
		{
			SysCodeDto = dto;
		}

		/// <summary>
		/// 构建系统代码明细的保存数据
		/// </summary>
		/// <param name="datas"></param>
		/// <returns></returns>
		private List<SysCodeDetailEditDTO> BuildSaveSysCodeDetailData(List<ImportSysCodeDetailDTO> datas)
		{
			List<SysCodeDetailEditDTO> codeDetails = new List<SysCodeDetailEditDTO>();
			// A null or empty input gives an empty list.
			if (datas == null || datas.Count == 0)
			{
				return codeDetails;
			}
			// Copies import fields one to one, renaming the description columns; IS_SYS_CREATED is
			// left unset here and defaulted later.
			codeDetails = datas.Select(c =>
			{
				SysCodeDetailEditDTO dto = new SysCodeDetailEditDTO()
				{
					SYS_CODE_TYPE = c.SYS_CODE_TYPE,
					SYS_CODE = c.SYS_CODE,
					SYS_CODE_DESCR_CH = c.SYS_CODE_DETAIL_DESCR_CH,
					SYS_CODE_DESCR_EN = c.SYS_CODE_DETAIL_DESCR_EN,
					IS_ACTIVE = c.IS_ACTIVE,
					SEQ_NO = c.SEQ_NO,
					SCD_UDF1 = c.SCD_UDF1,
					SCD_UDF2 = c.SCD_UDF2,
					SCD_UDF3 = c.SCD_UDF3,
					SCD_UDF4 = c.SCD_UDF4,
					SCD_UDF5 = c.SCD_UDF5
				};
				return dto;
			}).ToList();
			return codeDetails;
		}
		/// <summary>
		/// 初始化系统代码类型
		/// </summary>
		/// <param name="datas"></param>
		/// <returns></returns>
		private List<SysCodeQueryDTO> InitSysCode(List<ImportSysCodeDetailDTO> datas)
		{
			// Distinct types are queried with an IN condition in batches of 1000.
			string[] codeTypes = datas.Select(c => c.SYS_CODE_TYPE).Distinct().ToArray();
			List<SysCodeQueryDTO> result = new List<SysCodeQueryDTO>(codeTypes.Length);
			SearchParameters search = new SearchParameters();
			var item = new ConditionItem { Field = "SYS_CODE_TYPE", Method = QueryMethod.In };
			// The one condition object is reused; only its Value changes per batch.
			search.QueryModel.Items.Add(item);
			BatchProcess<string> batchProcess = new BatchProcess<string>(codeTypes, 1000);
			// 分页查询系统代码类型
			while (!batchProcess.IsProcessEnd)
			{
				List<string> codeTypeList = batchProcess.GetProcessData();
				// Page size equals the batch size, so one page can hold every match in that batch.
				search.PageInfo.PageSize = codeTypeList.Count;
				item.Value = codeTypeList;
				result.AddRange(GetSysCodeQueryDTOByParam(search));
			}
			return result;
		}

		#region 
		/// <summary>
		/// Returns raw sys_code entities for one page using the injected context's repository, with
		/// no DTO mapping.
		/// </summary>
		public List<sys_code> Search(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
		{
			CrudRepositoryBase crudRepositoryBase = _unity.Resolve<CrudRepositoryBase>();
			return crudRepositoryBase.GetByPage<sys_code>(searchParameters).ToList();
		}
		#endregion
	}
}
