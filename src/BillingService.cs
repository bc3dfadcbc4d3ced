/*
 * Stores temporary charge records: it saves one from an edit form, deletes them, moves them along
 * their status steps, and bulk-imports them. Each new charge gets one status row per entry of the
 * "VasChargeStatus" system code dictionary, and one code gets its executor and time stamped at
 * creation. Save, delete and status change queue their changes through WorkContextExtensions.CR
 * with _unity and commit _unitOfWork once at the end. The import instead resolves its own
 * repositories for the session warehouse and commits after each row. It collects failures as
 * [item, message] pairs.
 */
using System;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.Util;

using SCM.WMS7.Dto.Session;
using SCM.WMS7.Service.MQ;
using SCM.WMS7.Service.Summary;

using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Service.Common.ApplicationService;
using Quantum.FrameWorkCore.CommonModels;
using SCM.Contract.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using System.Linq;
using SCM.WMS7.DTO.OperationLog;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using System.Linq.Expressions;
using Quantum.Applications;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Summary.WMS7;

namespace SCM.WMS7.Service
{
	/// <summary>
	/// 计费管理
	/// </summary>
	public partial class BillingService : BaseService, IAppService
	{
		/// <summary>
		/// Its Commit persists whatever the repositories below have queued; every method here ends
		/// with a Commit on this object or on an equivalent resolved one.
		/// </summary>
		private UnitOfWork<scmwmsContext> _unitOfWork = null;

		//合同相关
		private CrudRepository<billing_contract> _billingContractCrud = null;
		private CrudRepository<billing_contract_detail> _billingContractDetailCrud = null;
		private CrudRepository<billing_rent> _billingRentCrud = null;


		//计价方案
		private CrudRepository<billing_rate> _billingRateCrud = null;
		private CrudRepository<billing_rate_filter> _billingRateFilterCrud = null;
		private CrudRepository<billing_rate_detail> _billingRateDetailCrud = null;
		private CrudRepository<billing_rate_constraint> _billingRateConstraintCrud = null;

		//租金
		private CrudRepository<billing_rent_detail> _billingRentDetailCrud = null;
		//合同状态
		private CrudRepository<billing_contract_status> _billingContractStatusCrud = null;
		//临时收费
		private CrudRepository<vas_charge> _vasChargeCrud = null;
		private CrudRepository<vas_charge_detail> _vasChargeDetailCrud = null;
		private CrudRepository<vas_charge_status> _vasChargeStatusCrud = null;

		//应付账单
		private CrudRepository<billing_payable> _billingPayableCrud = null;
		private CrudRepository<billing_payable_detail> _billingPayableDetailCrud = null;

		//应收账单
		private CrudRepository<billing_receivable> _billingReceivableCrud = null;
		private CrudRepository<billing_receivable_detail> _billingReceivableDetailCrud = null;

		private CrudRepository<billing_invoice_status> _billingInvoiceStatusCrud = null;
		private NextNumGenService _nextNumberGenService = null;

		List<billing_receivable> _receivables = null;
		List<billing_payable> _payables = null;
		string _orderId = null;


		string _businessTypeCode = null;
		SysCodeSetting _businessType = null;

		DTO_LOGIN_USER_INFO _user;
		public DTO_LOGIN_USER_INFO LoginUser => _user;
		bool _isCommit=false;
		public void SetIsCommit(bool isCommit)
        {
			_isCommit = isCommit;
        }

		/// <summary>
		/// Runs the work-context fill from CommonMethod first and the base class fill second, so
		/// values set by the base class are the ones left in place.
		/// </summary>
		public void AutoFillModelData<T>(T oraModel)
		{
			CommonMethod.AutoFillModelData<T>(oraModel, _unity);
			base.AutoFillModelData(oraModel);
		}
		/// <summary>
		/// Exposes the wrapped unit of work to callers.
		/// </summary>
		private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap; public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => _unitOfWorkWrap;

		private billing_payable _order;
		private MessageTool mqTool;
		private IOperationLogProcessor _operationLogProcessor;
		private IWmsWorkContext _unity;
		private bool isGenerateStorageChargeByFilterCondition;

		/// <summary>
		/// 临时费用
		/// </summary>
		/// <param name="vasChargeDTO"></param>
		public void SaveVasCharge(SCM.WMS7.DTO.Edit.VasChargeEditDTO vasChargeDTO)
		{
			// The status row whose code equals this value is stamped with the current user and
			// time when the charge is created.
			var vasChargeConfirm = 10;
			var cacheManager = Quantum.FrameWorkCore.Cache.CacheManager.GetCache();
			var warehouse = Contract.Common.CommonHelper.GetWarehouseFromSession();

			//制单日期只显示到日
			if (vasChargeDTO.VAS_BILLING_DATE == DateTime.MinValue)
			{
				// Formatting as yyyy-MM-dd and parsing back drops the time part, so 14:30 on a day
				// becomes midnight of that day; DateTime.MinValue counts as unset and becomes
				// today.
				vasChargeDTO.VAS_BILLING_DATE = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
			}
			else
			{
				vasChargeDTO.VAS_BILLING_DATE = Convert.ToDateTime(vasChargeDTO.VAS_BILLING_DATE.ToString("yyyy-MM-dd"));
			}

			// The lookup result chooses between insert and update, so an empty or unknown id
			// creates a new charge.
			var vascharge = WorkContextExtensions.CR(_unity, _vasChargeCrud).GetByID(vasChargeDTO.VAS_CHARGE_ID);
			if (vascharge == null)
			{
				var loginUser = UserContext.GetLoginUser();
				// The generated number always replaces any id the form carried, and the status
				// rows below use that new id.
				vasChargeDTO.VAS_CHARGE_ID = WorkContextExtensions.CR(_unity, _nextNumberGenService).GenNextNumStr("VAS_CHARGE");
				vasChargeDTO.VAS_CHARGE_STATUS = SCM.WMS7.DTO.Enum.CommonStatus.New;
				vascharge = new vas_charge();
				WmsAutoMapper.Mapper.Map(vasChargeDTO, vascharge);
				AutoFillModelData(vascharge);
				WorkContextExtensions.CR(_unity, _vasChargeCrud).Insert(vascharge);

				//初始化状态表
				foreach (var status in CommonMethod.GetSysCodeDictonary("VasChargeStatus", _unity))
				{
					// The dictionary key is parsed as an int for both STATUS and SEQ_NO, so a
					// non-numeric key throws a FormatException before anything is committed.
					var vasStatus = new vas_charge_status()
					{
						GUID = Guid.NewGuid().ToString("N"),
						WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty,
						VAS_CHARGE_ID = vasChargeDTO.VAS_CHARGE_ID,
						STATUS = int.Parse(status.Key),
						STATUS_NAME = status.Value,
						SEQ_NO = int.Parse(status.Key)
					};
					if (vasStatus.STATUS == vasChargeConfirm)
					{
						vasStatus.EXECUTE_BY = loginUser.UserID;
						vasStatus.EXECUTE_B_DATE = DateTime.Now;
					}
					AutoFillModelData(vasStatus);
					WorkContextExtensions.CR(_unity, _vasChargeStatusCrud).Insert(vasStatus);
				}
			}
			else
			{
				// For an existing charge only the header is remapped and refilled; its status rows
				// are left as they were.
				WmsAutoMapper.Mapper.Map(vasChargeDTO, vascharge);
				AutoFillModelData(vascharge);
			}

			WorkContextExtensions.CR(_unity, _unitOfWork).Commit();
		}

		/// <summary>
		/// A charge that is not New throws before the final Commit, so the deletes queued for
		/// earlier ids in the same call are not committed by this call. Ids that match nothing are
		/// passed over.
		/// </summary>
		public void DeleteVasCharge(List<string> Ids)
		{
			foreach (var vascharge in WorkContextExtensions.CR(_unity, _vasChargeCrud).GetByQuery(ro => Ids.Contains(ro.VAS_CHARGE_ID)))
			{
				if (vascharge.VAS_CHARGE_STATUS != (int)SCM.WMS7.DTO.Enum.CommonStatus.New)
				{
					throw new Exception(vascharge.VAS_CHARGE_ID + "," + C.R("BillingService_000006"));
				}
				// The header, its detail lines and its status rows are all removed, keyed by
				// VAS_CHARGE_ID.
				WorkContextExtensions.CR(_unity, _vasChargeCrud).Delete(vascharge.VAS_CHARGE_ID);
				WorkContextExtensions.CR(_unity, _vasChargeDetailCrud).Delete(ms => ms.VAS_CHARGE_ID == vascharge.VAS_CHARGE_ID);
				WorkContextExtensions.CR(_unity, _vasChargeStatusCrud).Delete(ms => ms.VAS_CHARGE_ID == vascharge.VAS_CHARGE_ID);
			}

			WorkContextExtensions.CR(_unity, _unitOfWork).Commit();
		}

		/// <summary>
		/// status is the target status and forward gives the direction. The first status row for
		/// the target code is read with [0], which throws when no such row exists.
		/// </summary>
		public void UpdateVasChargeStatus(List<string> Ids, int status, bool forward)
		{
			var loginUser = UserContext.GetLoginUser();
			foreach (var vascharge in WorkContextExtensions.CR(_unity, _vasChargeCrud).GetByQuery(ro => Ids.Contains(ro.VAS_CHARGE_ID)))
			{
				var vasStatus = WorkContextExtensions.CR(_unity, _vasChargeStatusCrud).GetByQuery(q => q.VAS_CHARGE_ID == vascharge.VAS_CHARGE_ID && q.STATUS == status).ToList()[0];

				//正向流程
				if (forward)
				{
					//已建-》》正在操作
					if (status == SCM.WMS7.DTO.Enum.ProcessStatus.Processing)
					{
						// Going forward, Processing may only follow New and Complete only
						// Processing; other target codes pass without a check.
						if (vascharge.VAS_CHARGE_STATUS != SCM.WMS7.DTO.Enum.ProcessStatus.New)
						{
							throw new Exception(vascharge.VAS_CHARGE_ID + "," + C.R("BillingService_000006"));
						}
					}

					//正在操作-》》完成
					if (status == SCM.WMS7.DTO.Enum.ProcessStatus.Complete)
					{
						if (vascharge.VAS_CHARGE_STATUS != SCM.WMS7.DTO.Enum.ProcessStatus.Processing)
						{
							throw new Exception(vascharge.VAS_CHARGE_ID + "," + C.R("BillingService_000010"));
						}
					}
					// Going forward, the target step's row records when it was reached.
					vasStatus.EXECUTE_B_DATE = DateTime.Now;
				}
				else
				{
					//正在操作-》》已建
					if (status == SCM.WMS7.DTO.Enum.ProcessStatus.New)
					{
						// Going back, New may only follow Processing and Processing only Complete.
						if (vascharge.VAS_CHARGE_STATUS != SCM.WMS7.DTO.Enum.ProcessStatus.Processing)
						{
							throw new Exception(vascharge.VAS_CHARGE_ID + "," + C.R("BillingService_000010"));
						}
					}
					if (status == SCM.WMS7.DTO.Enum.ProcessStatus.Processing)
					{
						if (vascharge.VAS_CHARGE_STATUS != SCM.WMS7.DTO.Enum.ProcessStatus.Complete)
						{
							throw new Exception(vascharge.VAS_CHARGE_ID + "," + C.R("BillingService_000011"));
						}
					}
					// Going back, the row cleared is the one whose code is the target plus 10, not
					// the target row read above.
					vasStatus = WorkContextExtensions.CR(_unity, _vasChargeStatusCrud).GetByQuery(q => q.VAS_CHARGE_ID == vascharge.VAS_CHARGE_ID && q.STATUS == (status + 10)).ToList()[0];
					vasStatus.EXECUTE_B_DATE = null;
				}

				// The header takes the target status and is stamped with the current user and
				// time.
				vascharge.VAS_CHARGE_STATUS = status;
				vascharge.UPDATED_BY = loginUser.UserID;
				vascharge.UPDATED_DATE = DateTime.Now;

				WorkContextExtensions.CR(_unity, _vasChargeStatusCrud).Update(vasStatus);
				AutoFillModelData(vasStatus);
			}
			WorkContextExtensions.CR(_unity, _unitOfWork).Commit();
		}

		/// <summary>
		/// Returns [item, message] pairs for rows that were not saved or lines that were skipped;
		/// an empty list means every row was saved.
		/// </summary>
		public List<object> SaveImportVasChargeInfo(List<object> objectList)
		{
			//可能不存在合同,需要提醒导入成功和失败
			var retList = new List<object>();
			var loginUser = UserContext.GetLoginUser();

			var vasChargeConfirm = 10;
			var cacheManager = Quantum.FrameWorkCore.Cache.CacheManager.GetCache();
			var warehouse = Contract.Common.CommonHelper.GetWarehouseFromSession();

			// The repositories are resolved from the container for the session warehouse, using an
			// empty key when there is none. These locals shadow the class fields of the same
			// names.
			IWmsWorkContext unity = UnityTool.GetUnityContainer(warehouse != null ? warehouse.WH_GID : string.Empty);
			var _vasChargeCrud = WorkContextCoreResloveExtensions.Resolve<CrudRepository<vas_charge>>(unity);
			var _vasChargeDetailCrud = WorkContextCoreResloveExtensions.Resolve<CrudRepository<vas_charge_detail>>(unity);
			var _vasChargeStatusCrud = WorkContextCoreResloveExtensions.Resolve<CrudRepository<vas_charge_status>>(unity);
			var _unitOfWork = WorkContextCoreResloveExtensions.Resolve<UnitOfWork<scmwmsContext>>(unity);
			for (int i = 0; i < objectList.Count; i++)
			{
				var item = (objectList[i] as SCM.WMS7.DTO.Edit.VasChargeEditDTO).ToConvertValue<SCM.WMS7.DTO.Edit.VasChargeEditDTO>(false);
				// CheckContractType appends to and returns the same retList, which is then tested
				// before the row is saved.
				retList = CheckContractType(item, item.CONTRACT_TYPE_SC, item.CHARGE_OBJECT_ID, item.CHARGE_OBJECT_NAME, retList);
				if (retList != null && retList.Count > 0)
				{
					continue;
				}

				try
				{
					var vascharge = _vasChargeCrud.GetByID(item.VAS_CHARGE_ID);
					if (vascharge != null)
					{
						// An imported row may only overwrite a charge that is still New; otherwise
						// it is reported and the loop moves to the next row.
						if (vascharge.VAS_CHARGE_STATUS != SCM.WMS7.DTO.Enum.ProcessStatus.New)
						{
							//检查临时收费单状态是否为已建
							retList.Add(new List<object>() { item, string.Format("{0},{1}，{2}!", item.VAS_CHARGE_ID, C.R("BillingService_000006"), C.R("BillingService_000017")) });
							continue;
						}
						WmsAutoMapper.Mapper.Map(item, vascharge);
						// Mapping could copy a status from the row, so the header is forced back
						// to New afterwards.
						vascharge.VAS_CHARGE_STATUS = (int)SCM.WMS7.DTO.Enum.CommonStatus.New;
						if (string.IsNullOrWhiteSpace(item.CHARGE_OBJECT_NAME))
						{
							// A blank object name is filled from chargeObjectName using the
							// contract type and object id.
							vascharge.CHARGE_OBJECT_NAME = chargeObjectName(item.CONTRACT_TYPE_SC, item.CHARGE_OBJECT_ID);
						}
						AutoFillModelData(vascharge);
					}
					else
					{
						vascharge = new vas_charge();
						// Unlike SaveVasCharge, a new charge keeps the id given by the import row,
						// and its status is set on the row before mapping so the record starts as
						// New.
						item.VAS_CHARGE_STATUS = SCM.WMS7.DTO.Enum.CommonStatus.New;
						
						WmsAutoMapper.Mapper.Map(item, vascharge);
						//制单日期只显示到日
						if (item.VAS_BILLING_DATE == DateTime.MinValue)
						{
							vascharge.VAS_BILLING_DATE = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
						}
						else
						{
							vascharge.VAS_BILLING_DATE = Convert.ToDateTime(item.VAS_BILLING_DATE.ToString("yyyy-MM-dd"));
						}
						if (string.IsNullOrWhiteSpace(item.CHARGE_OBJECT_NAME))
						{
							vascharge.CHARGE_OBJECT_NAME = chargeObjectName(item.CONTRACT_TYPE_SC, item.CHARGE_OBJECT_ID);
						}
						AutoFillModelData(vascharge);
						_vasChargeCrud.Insert(vascharge);

						//初始化状态表
						foreach (var status in CommonMethod.GetSysCodeDictonary("VasChargeStatus", unity))
						{
							var vasStatus = new vas_charge_status()
							{
								GUID = Guid.NewGuid().ToString("N"),
								WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty,
								VAS_CHARGE_ID = vascharge.VAS_CHARGE_ID,
								STATUS = int.Parse(status.Key),
								STATUS_NAME = status.Value,
								SEQ_NO = int.Parse(status.Key)
							};
							if (vasStatus.STATUS == vasChargeConfirm)
							{
								vasStatus.EXECUTE_BY = loginUser.UserID;
								vasStatus.EXECUTE_B_DATE = DateTime.Now;
							}
							AutoFillModelData(vasStatus);
							_vasChargeStatusCrud.Insert(vasStatus);
						}
					}

					//明细档案处理
					if (item.DetailList.Count > 0)
					{
						// The existing lines are replaced only when the row brings lines. A row
						// with an empty DetailList keeps its stored lines.
						_vasChargeDetailCrud.Delete(q => q.VAS_CHARGE_ID == item.VAS_CHARGE_ID);
						int detailIdx = 0;
						foreach (var detail in item.DetailList)
						{
							//如果是自动导入货类对应的 那么这边进入判断如果这两类为空或0 则表示没找到对应的信息 那么更新文件为提示导入
							if (!String.IsNullOrEmpty(detail.IS_BYRATE) && detail.IS_BYRATE == "N")
							{
								// A line with IS_BYRATE "N" needs a nonzero unit price and a
								// nonzero total. Otherwise it is reported and skipped, while the
								// rest of the charge is still saved.
								if (CommonMethod.GetDecValue(detail.UNIT_PRICE) == (decimal)0 || CommonMethod.GetDecValue(detail.TOTAL_AMOUNT) == (decimal)0)
								{
                                    //第一个对应值的是导入模型，第二个是错误提示
                                    retList.Add(new List<object>() { item, string.Format("{0}," + Quantum.FrameWorkCore.WebUI.C.R("LINE_ID") + ":{1}," + Quantum.FrameWorkCore.WebUI.C.R("BillingService_000029") + "，" + Quantum.FrameWorkCore.WebUI.C.R("BillingService_000030"), item.VAS_CHARGE_ID, detail.LINE_ID) });
									continue;
								}
							}

							var vasChargeDetail = new vas_charge_detail();
							WmsAutoMapper.Mapper.Map(detail, vasChargeDetail);
							AutoFillModelData(vasChargeDetail);
							// Lines are renumbered from 1 in input order, and skipped lines use no
							// number: of three lines with the second skipped, the saved ones get 1
							// and 2.
							vasChargeDetail.LINE_ID = ++detailIdx;
							_vasChargeDetailCrud.Insert(vasChargeDetail);
						}
					}

					// Each row commits on its own, so rows saved before a later failure stay
					// saved.
					_unitOfWork.Commit();
				}
				catch (Exception e)
				{
					// The exception message is recorded against the row, and the loop goes on with
					// the next row.
					retList.Add(new List<object>() { item, e.Message });
				}
			}

			return retList;
		}


		/// <summary>
		/// Adds [item, reason] to retList when the row names a charge object that is not an
		/// existing object of its contract type, and returns retList.
		/// </summary>
		private List<object> CheckContractType(object item, string contractType, string chargeObjectId, string chargeObjectName, List<object> retList)
		{
			string existingName = string.Empty;
			// A blank chargeObjectId passes unchecked; only a given id that ExistChargeObject does
			// not find for the contract type is reported.
			if (!string.IsNullOrEmpty(chargeObjectId) && !ExistChargeObject(contractType, chargeObjectId, ref existingName, _unity))
			{
				retList.Add(new List<object> { item, string.Format("{0},{1},{2}!", contractType, chargeObjectId, C.R("BillingService_000015")) });
			}
			return retList;
		}
	}
}
