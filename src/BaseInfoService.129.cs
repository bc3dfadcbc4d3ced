/*
 * Saves batches of owners and several owner-level setting tables, and copies one system setting
 * onto owners. Each Save method walks a list of edit DTOs and looks each one up by its key. It
 * inserts a mapped entity when none is found, or refreshes the found row, running
 * AutoFillModelData and CommonMethod.ConvertNULL first. It commits once per item, so a failing
 * item does not undo the items saved before it. Failures come back as two-element lists holding
 * the item and an error message, and every method clears the affected entity caches when it
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib.Exceptions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.ManagedModel;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.WebApi;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
	/// <summary>
	/// 货主信息、货主类型、单据规则、SKU信息、客户信息、供应商信息、快递公司信息、计量单位、运输仓信息、优良特信息、工序单价、容器类型、客户二字校验表、客户三字校验表
	/// </summary>
	public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
	{
		#region 货主信息
		/// <summary>
		/// 批量保存货主，返回错误集合
		/// </summary>
		/// <param name="operation">导入时使用，一般操作为null或者空字符串。operation值为'new'或'update'或'upsert'时生效</param>
		/// <param name="objectList">要处理的客户信息集合</param>
		/// <returns>含有错误原因的集合，集合为空时，成功</returns>
		public List<object> SaveOwner(string operation, List<object> objectList)
		{
			#region 初始化
			// Repositories and the unit of work are resolved from the container on each call
			// rather than taken from this instance's fields.
			var workContext = UnityTool.GetUnityContainer();
			var ownerCrud = workContext.Resolve<CrudRepository<owner>>();
			var importSettingCrud = workContext.Resolve<CrudRepository<import_setting>>();
			var importSettingDetailCrud = workContext.Resolve<CrudRepository<import_setting_detail>>();
			var unitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();
			//检查导入权限
			var importSetting = String.IsNullOrEmpty(operation) ? null : CommonMethod.GetImportSetting(importSettingCrud, importSettingDetailCrud, operation);
			// Holds one [dto, message] pair per rejected or failed owner; an empty list on return
			// means every owner was saved.
			var result = new List<object>();
			#endregion

			for (int i = 0; i < objectList.Count; i++)
			{
				// Each element is cast to OwnerEditDTO and passed through ToConvertValue(false,
				// 5); that returned DTO is what gets checked, saved and reported back.
				var ownerEditDTO = (objectList[i] as OwnerEditDTO).ToConvertValue<OwnerEditDTO>(false, 5);
				// A logistics-finance owner needs three extra fields, and each missing one appends
				// its label plus a comma. Example: a credit limit of 0 and an empty check flag
				// collect two labels, and TrimEnd then removes only the final comma.
				if ("Y" == ownerEditDTO.IS_LOGISTICS_FINANCE)
				{
					var financeMessage = string.Empty;
					// A credit limit of zero or below counts as missing, not only an unset value.
					if (ownerEditDTO.CREDIT_LIMIT <= 0)
					{
						financeMessage = "授信额度,";
					}
					if (string.IsNullOrEmpty(ownerEditDTO.FINANCE_LOGISTICAL_CTRL_SC))
					{
						financeMessage += "是否实控人账户,";
					}
					if (string.IsNullOrEmpty(ownerEditDTO.LOGISTICS_FINANCE_CHECK))
					{
						financeMessage += "启用零碎费校验,";
					}
					if (!string.IsNullOrEmpty(financeMessage))
					{
						result.Add(new List<object>() { ownerEditDTO, string.Format(C.R("BaseInfoService_000121"),ownerEditDTO.OWNER_ID, financeMessage.TrimEnd(',')) });
						// The owner is skipped before any lookup, so nothing is inserted or
						// committed for it.
						continue;
					}
				}

				try
				{
					// OWNER_ID is the key; finding a row chooses the update path, and no row
					// chooses insert.
					var existOwner = ownerCrud.GetByID(ownerEditDTO.OWNER_ID);

					if (existOwner == null)
					{
						// With any non-empty operation but 'new' or 'upsert', a client that does
						// not exist yet is reported rather than created.
						if (!string.IsNullOrEmpty(operation) && operation != "new" && operation != "upsert")
						{//修改操作
							result.Add(new List<object>() { ownerEditDTO, string.Format(C.R("BaseInfoService_000122"),ownerEditDTO.OWNER_ID) });
							continue;
						}

						// New owners are mapped straight from the DTO; the import setting is only
						// consulted on the update path.
						var owner = WmsAutoMapper.Mapper.Map<OwnerEditDTO, owner>(ownerEditDTO);                        
						//固定值
						AutoFillModelData(owner);
						CommonMethod.ConvertNULL(owner);
						ownerCrud.Insert(owner);
					}
					else
					{
						// MapData combines the stored owner with the incoming DTO. When an import
						// setting was loaded, CheckUpdateData under "UPDATE" replaces that result,
						// using the incoming DTO and a fresh DTO mapped from the stored owner.
						var oldownerEditDto = CommonMethod.MapData<owner, OwnerEditDTO>(existOwner, ownerEditDTO, null);
						if (importSetting != null)
						{
							oldownerEditDto = CommonMethod.CheckUpdateData("UPDATE", importSetting, ownerEditDTO, WmsAutoMapper.Mapper.Map<owner, OwnerEditDTO>(existOwner, new OwnerEditDTO())) as OwnerEditDTO;
						}
						// The chosen DTO is written onto the loaded entity in place; no Update
						// call is made before Commit.
						WmsAutoMapper.Mapper.Map<OwnerEditDTO, owner>(oldownerEditDto, existOwner);
						//公共字段给值
						AutoFillModelData(existOwner);
						CommonMethod.ConvertNULL(existOwner);
					}

					// Committing inside the loop saves owners one at a time. An exception for one
					// owner lands in the catch, and owners committed earlier stay saved.
					unitOfWork.Commit();
				}
				catch (Exception ex)
				{
					// The exception message becomes the error text returned next to the DTO.
					result.Add(new List<object>() { ownerEditDTO, ex.Message });
				}
			}

			//批量操作后的删除缓存
			CacheMethod.ClearCache<owner>();
			// An empty objectList returns an empty list, which reads as success, and the owner
			// cache is still cleared.
			return result;
		}

		/// <summary>
		/// 同步客户时区设置(客户抬单时区;客户结算时区)
		/// </summary>
		public void SyncOwnerWorkSetting(SysSettingEditDTO sysSettingDTO)
		{
			// Only "Y" pushes the setting out to owners; any other value, null included, takes the
			// else branch and deletes every owner copy of this setting.
			if (sysSettingDTO.IS_OWNER == "Y")
			{
				#region 获取所有启用的客户
				// Active owners are read in pages of 1000 sorted by OWNER_ID. Example: 2500 owners
				// take three reads of 1000, 1000 and 500.
				PageInfo pageInfo = new PageInfo { SortField = "OWNER_ID ASC", PageSize = 1000, CurrentPage = 1 };
				List<owner> ownerList = new List<owner>();
				while (true)
				{
					int dataCount = 0;//总记录数
					var pageData = _ownerCrud.GetByPage(q => q.IS_ACTIVE == "Y", pageInfo, out dataCount, false).ToList();
					ownerList.AddRange(pageData);

					// This literal must match PageSize. With exactly 2000 owners, a third read
					// returns 0 rows and ends the loop.
					if (pageData.Count < 1000)
						break;

					pageInfo.CurrentPage += 1;
				}
				#endregion

				#region 获取所有客户的时区设置
				List<owner_work_setting> ownerWorkSettingList = new List<owner_work_setting>();
				// The same pageInfo is reused with a new sort and page 1, and its page size of
				// 1000 is unchanged.
				pageInfo.SortField = "OWNER_ID ASC,SETTING_ID ASC";
				pageInfo.CurrentPage = 1;
				while (true)
				{
					int dataCount = 0;//总记录数
					// Loads the rows for this one setting ID across all owners, whether or not
					// they are active.
					var pageData = _ownerWorkSettingCrud.GetByPage(q => q.SETTING_ID == sysSettingDTO.SYS_SETTING_ID, pageInfo, out dataCount, false).ToList();
					ownerWorkSettingList.AddRange(pageData);

					if (pageData.Count < 1000)
						break;

					pageInfo.CurrentPage += 1;
				}
				#endregion

				#region 构造对象
				// The stored system setting is the template mapped onto each new owner row.
				var sysSetting = _sysSettingCrud.GetByID(sysSettingDTO.SYS_SETTING_ID);
				List<owner_work_setting> addOwnerWorkSettingList = new List<owner_work_setting>();
				foreach (var ownerInfo in ownerList)
				{
					// A linear search for each owner, so the work grows with owners times existing
					// rows.
					var ownerWorkSetting = ownerWorkSettingList.FirstOrDefault(d => d.OWNER_ID == ownerInfo.OWNER_ID);
					if (ownerWorkSetting == null)//如果为空,那么插入新数据
					{
						owner_work_setting addOwnerWorkSettingModel = new owner_work_setting();
						// The mapping copies the template first, and OWNER_ID is set afterwards so
						// the owner's key replaces whatever the mapping produced.
						WmsAutoMapper.Mapper.Map(sysSetting, addOwnerWorkSettingModel);
						addOwnerWorkSettingModel.OWNER_ID = ownerInfo.OWNER_ID;
						CommonMethod.ConvertNULL(addOwnerWorkSettingModel);
						addOwnerWorkSettingList.Add(addOwnerWorkSettingModel);
					}
					else//如果不为空,那么修数据
					{
						// An existing row takes VALUE from the incoming DTO, not from the system
						// setting loaded above; its other fields are left as they are.
						ownerWorkSetting.VALUE = sysSettingDTO.VALUE;
						AutoFillModelData(ownerWorkSetting);
					}
				}

				// BatchInsert runs only when there are new rows; changes to existing rows are
				// saved by the single Commit below.
				if (addOwnerWorkSettingList.Any())
				{
					_ownerWorkSettingCrud.BatchInsert(addOwnerWorkSettingList.ToArray());
				}
				#endregion
			}
			else
			{
				// Removes this setting's rows for all owners at once.
				_ownerWorkSettingCrud.Delete(q => q.SETTING_ID == sysSettingDTO.SYS_SETTING_ID);
			}

			// One Commit covers every insert, update or delete from this sync, and the cache is
			// cleared only afterwards.
			_unitofWork.Commit();
			CacheMethod.ClearCache<owner_work_setting>();
		}
		#endregion
	
		#region 客户类型	
		/// <summary>
		/// operation is not read here. Rows are keyed by GUID, and each element is converted with
		/// as.
		/// </summary>
		public List<object> SaveOwnerType(string operation, List<object> objectList)
		{
			#region 初始化
			var workContext = UnityTool.GetUnityContainer();
			var crud = workContext.Resolve<CrudRepository<owner_type_setting>>();
			var unitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();
			var result = new List<object>();
			#endregion

			for (int i = 0; i < objectList.Count; i++)
			{
				var ownerTypeSetting = objectList[i] as OwnerTypeSettingEditDTO;
				try
				{

					var existSetting = crud.GetByID(ownerTypeSetting.GUID);

					// A missing row is inserted from the DTO; a found row only goes through
					// AutoFillModelData and ConvertNULL before Commit.
					if (existSetting == null)
					{
						var setting = WmsAutoMapper.Mapper.Map<OwnerTypeSettingEditDTO, owner_type_setting>(ownerTypeSetting);
						//公共字段给值
						AutoFillModelData(setting);
						CommonMethod.ConvertNULL(setting);
						crud.Insert(setting);
					}
					else
					{
						//公共字段给值
						AutoFillModelData(existSetting);
						CommonMethod.ConvertNULL(existSetting);
					}
					unitOfWork.Commit();
				}
				catch (Exception ex)
				{
					result.Add(new List<object>() { ownerTypeSetting, ex.Message });
				}
			}

			//批量操作后的删除缓存
			CacheMethod.ClearCache<owner_type_setting>();

						// Holds one [dto, message] pair for each item whose save threw.
						return result;
		}
		#endregion
			
		#region 库龄规则设置 
		/// <summary>
		/// operation is not read here. Every element must be an OwnerRPSettingEditDTO, because the
		/// foreach cast runs outside the try and would end the whole call.
		/// </summary>
		public List<object> SaveRpSetting(string operation, List<object> objectList)
		{
			#region 初始化
			var workContext = UnityTool.GetUnityContainer();
			var crud = workContext.Resolve<CrudRepository<owner_rp_setting>>();
			var savedCrud = workContext.Resolve<CrudRepository<owner_rp_setting_list>>();
			var filterSetCrud = workContext.Resolve<CrudRepository<owner_rp_setting_filter>>();
			var unitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();
			var result = new List<object>();
			#endregion

			foreach (OwnerRPSettingEditDTO item in objectList)
			{
				try
				{
					var existSetting = crud.GetByID(item.ORPS_GUID);

					if (existSetting == null)
					{
						// existSetting is reassigned to the new entity so the child rows below can
						// read WH_ID on both paths.
						existSetting = WmsAutoMapper.Mapper.Map<OwnerRPSettingEditDTO, owner_rp_setting>(item);
						//公共字段给值
						AutoFillModelData(existSetting);
						CommonMethod.ConvertNULL(existSetting);
						crud.Insert(existSetting);
					}
					else
					{
						//公共字段给值
						AutoFillModelData(existSetting);
						CommonMethod.ConvertNULL(existSetting);
					}

					//先删除子表
					savedCrud.Delete(d => d.ORPS_GUID == item.ORPS_GUID);
					// The delete above runs even when RpSettingList is null or empty, so sending
					// no list clears all saved list rows for this header.
					if (item.RpSettingList != null && item.RpSettingList.Count > 0)
					{
						foreach (OwnerRPSettingListEditDTO savedDto in item.RpSettingList)
						{
							var savedModel = WmsAutoMapper.Mapper.Map<OwnerRPSettingListEditDTO, owner_rp_setting_list>(savedDto);
							// Each list row takes WH_ID from its header and a fresh GUID in "N"
							// format (32 hex digits, no dashes), so row IDs change on every save.
							savedModel.WH_ID = existSetting.WH_ID;
							savedModel.GUID = Guid.NewGuid().ToString("N");
							//公共字段给值
							AutoFillModelData(savedModel);
							CommonMethod.ConvertNULL(savedModel);
							savedCrud.Insert(savedModel);
						}
					}

					//先删除子表
					filterSetCrud.Delete(d => d.ORPS_GUID == item.ORPS_GUID);
					// Filter rows are replaced the same way, but they keep their mapped values: no
					// WH_ID or GUID is assigned here.
					if (item.RpSettingFilter != null && item.RpSettingFilter.Count > 0)
					{
						foreach (OwnerRPSettingFilterEditDTO savedDto in item.RpSettingFilter)
						{
							var savedModel = WmsAutoMapper.Mapper.Map<OwnerRPSettingFilterEditDTO, owner_rp_setting_filter>(savedDto);
							//公共字段给值
							AutoFillModelData(savedModel);
							CommonMethod.ConvertNULL(savedModel);
							filterSetCrud.Insert(savedModel);
						}
					}

					// The header, both deletes and all inserts for this item are committed
					// together.
					unitOfWork.Commit();
				}
				catch (Exception ex)
				{
					result.Add(new List<object>() { item, ex.Message });
				}
			}

			//批量操作后的删除缓存
			CacheMethod.ClearCache<owner_rp_setting>();
			// The list and filter caches are cleared along with the header cache, since all three
			// tables may have changed.
			CacheMethod.ClearCache<owner_rp_setting_list>();
			CacheMethod.ClearCache<owner_rp_setting_filter>();

						return result;
		}
			
		#endregion
			
		#region 工序价格
		/// <summary>
		/// Same flow as SaveRpSetting, with OOPS_GUID as the key; operation is not read, and
		/// elements must be OwnerOPSettingEditDTO.
		/// </summary>
		public List<object> SaveOpSetting(string operation, List<object> objectList)
		{
			#region 初始化
			var workContext = UnityTool.GetUnityContainer();
			var crud = workContext.Resolve<CrudRepository<owner_op_setting>>();
			var savedCrud = workContext.Resolve<CrudRepository<owner_op_setting_list>>();
			var filterSetCrud = workContext.Resolve<CrudRepository<owner_op_setting_filter>>();
			var unitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();
			var result = new List<object>();
			#endregion

			foreach (OwnerOPSettingEditDTO item in objectList)
			{
			
				try
				{
					var existSetting = crud.GetByID(item.OOPS_GUID);

					if (existSetting == null)
					{
						existSetting = WmsAutoMapper.Mapper.Map<OwnerOPSettingEditDTO, owner_op_setting>(item);
						//公共字段给值
						AutoFillModelData(existSetting);
						CommonMethod.ConvertNULL(existSetting);
						crud.Insert(existSetting);
					}
					else
					{
						//公共字段给值
						AutoFillModelData(existSetting);
						CommonMethod.ConvertNULL(existSetting);
					}

					//先删除子表
					savedCrud.Delete(d => d.OOPS_GUID == item.OOPS_GUID);
					// Because the delete runs first, a null or empty OpSettingList leaves this
					// header with no list rows.
					if (item.OpSettingList != null && item.OpSettingList.Count > 0)
					{
						foreach (OwnerOPSettingListEditDTO savedDto in item.OpSettingList)
						{
							var savedModel = WmsAutoMapper.Mapper.Map<OwnerOPSettingListEditDTO, owner_op_setting_list>(savedDto);
							// WH_ID is copied from the header and a new "N"-format GUID is
							// assigned on every save.
							savedModel.WH_ID = existSetting.WH_ID;
							savedModel.GUID = Guid.NewGuid().ToString("N");
							//公共字段给值
							AutoFillModelData(savedModel);
							CommonMethod.ConvertNULL(savedModel);
							savedCrud.Insert(savedModel);
						}
					}

					//先删除子表
					filterSetCrud.Delete(d => d.OOPS_GUID == item.OOPS_GUID);
					// Filter rows are replaced wholesale as well and keep their mapped key fields.
					if (item.OpSettingFilter != null && item.OpSettingFilter.Count > 0)
					{
						foreach (OwnerOPSettingFilterEditDTO savedDto in item.OpSettingFilter)
						{
							var savedModel = WmsAutoMapper.Mapper.Map<OwnerOPSettingFilterEditDTO, owner_op_setting_filter>(savedDto);
							//公共字段给值
							AutoFillModelData(savedModel);
							CommonMethod.ConvertNULL(savedModel);
							filterSetCrud.Insert(savedModel);
						}
					}

					// Each header commits with its children; a failure is recorded and the loop
					// moves on.
					unitOfWork.Commit();
				}
				catch (Exception ex)
				{
					result.Add(new List<object>() { item, ex.Message });
				}
			}

			//批量操作后的删除缓存
			CacheMethod.ClearCache<owner_op_setting>();
			CacheMethod.ClearCache<owner_op_setting_list>();
			// All three op-setting caches are cleared once, after the whole batch.
			CacheMethod.ClearCache<owner_op_setting_filter>();

						return result;
		}
		#endregion
			
		#region sku货主级维护
		/// <summary>
		/// Same flow again, keyed by INV_PS_GUID; inveration is not read, and elements must be
		/// OwnerInvSettingEditDTO.
		/// </summary>
		public List<object> SaveInvSetting(string inveration, List<object> objectList)
		{
			#region 初始化
			var workContext = UnityTool.GetUnityContainer();
			var crud = workContext.Resolve<CrudRepository<owner_inv_setting>>();
			var savedCrud = workContext.Resolve<CrudRepository<owner_inv_setting_list>>();
			var filterSetCrud = workContext.Resolve<CrudRepository<owner_inv_setting_filter>>();
			var unitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();
			var result = new List<object>();
			#endregion

			foreach (OwnerInvSettingEditDTO item in objectList)
			{			
				try
				{
					var existSetting = crud.GetByID(item.INV_PS_GUID);

					if (existSetting == null)
					{
						existSetting = WmsAutoMapper.Mapper.Map<OwnerInvSettingEditDTO, owner_inv_setting>(item);
						//公共字段给值
						AutoFillModelData(existSetting);
						CommonMethod.ConvertNULL(existSetting);
						crud.Insert(existSetting);
					}
					else
					{
						//公共字段给值
						AutoFillModelData(existSetting);
						CommonMethod.ConvertNULL(existSetting);
					}

					//先删除子表
					savedCrud.Delete(d => d.INV_PS_GUID == item.INV_PS_GUID);
					// A null or empty InvSettingList clears this header's list rows, because the
					// delete has already run.
					if (item.InvSettingList != null && item.InvSettingList.Count > 0)
					{
						foreach (OwnerInvSettingListEditDTO savedDto in item.InvSettingList)
						{
							var savedModel = WmsAutoMapper.Mapper.Map<OwnerInvSettingListEditDTO, owner_inv_setting_list>(savedDto);
							// List rows inherit the header's WH_ID and get new GUIDs each time.
							savedModel.WH_ID = existSetting.WH_ID;
							savedModel.GUID = Guid.NewGuid().ToString("N");
							//公共字段给值
							AutoFillModelData(savedModel);
							CommonMethod.ConvertNULL(savedModel);
							savedCrud.Insert(savedModel);
						}
					}

					//先删除子表
					filterSetCrud.Delete(d => d.INV_PS_GUID == item.INV_PS_GUID);
					// Filter children are deleted and reinserted from the DTO without extra key
					// assignment.
					if (item.InvSettingFilter != null && item.InvSettingFilter.Count > 0)
					{
						foreach (OwnerInvSettingFilterEditDTO savedDto in item.InvSettingFilter)
						{
							var savedModel = WmsAutoMapper.Mapper.Map<OwnerInvSettingFilterEditDTO, owner_inv_setting_filter>(savedDto);
							//公共字段给值
							AutoFillModelData(savedModel);
							CommonMethod.ConvertNULL(savedModel);
							filterSetCrud.Insert(savedModel);
						}
					}

					// One commit per item keeps the header and its children together.
					unitOfWork.Commit();
				}
				catch (Exception ex)
				{
					result.Add(new List<object>() { item, ex.Message });
				}
			}

			//批量操作后的删除缓存
			CacheMethod.ClearCache<owner_inv_setting>();
			CacheMethod.ClearCache<owner_inv_setting_list>();
			CacheMethod.ClearCache<owner_inv_setting_filter>();

			// Returns the [dto, message] pairs for items that failed; empty means all saved.
			return result;
		}
		#endregion
	}
}
