/*
 * Records the cost check for a transfer-out order flagged for billing. SaveChargeCost loads the
 * order and its cost-check status row. For payment mode S100 it first asks an external message
 * event to deduct the payment. It then stamps invoice-status rows and updates the receivable or
 * payable bill, appending any extra cost lines. Last, it marks the cost-check step done and
 * commits. A failed deduction instead deletes the bill, reopens the step and raises the error
 * after committing. Two private helpers prepare a serial-number record and rewrite a search
 * condition's field name through a type-to-table map.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFAdapter;
using Quantum.FrameWorkCore.EFAdapter.Enum;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExceptionEx.Enum;
using Quantum.FrameWorkCore.ExceptionEx.Helper;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.LogHelper;
using Quantum.FrameWorkCore.Mapping.Simple;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.ReportTool.Excel;
using Quantum.FrameWorkCore.StringEx.Score;
using Quantum.FrameWorkCore.SysMessage;
using Quantum.FrameWorkCore.Type;
using Quantum.FrameworkCore.Type;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Common;
using SCM.Common.UploadFile;
using SCM.Contract.Common.DTO;
using SCM.Contract.ConvertValue;
using SCM.Contract.WebWork;
using SCM.RoleManage.Client;
using SCM.RoleManage.Client.WH;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.UMS;
using SCM.WMS7.Client.SysComponent;
using SCM.WMS7.CommandAdapter;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Edit.ComplexModels;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.WMS7ComplexModel;
using SCM.WMS7.Interface;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Building;
using SCM.WMS7.Service.Building.Model;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.NextCodeGenerator;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
	/// <summary>
	/// WMS7调拨接口
	/// </summary>
	public partial class InvInfoService : BaseService, IOutboundInfoService
	{
		/// <summary>
		/// 保存计费信息
		/// </summary>
		/// <param name="otransferid"></param>
		/// <param name="costDto"></param>
		/// <param name="extraCosts"></param>
		public void SaveChargeCost(string otransferid, CostInfoEditDTO costDto, List<CostInfoQueryDTO> extraCosts, WHConfigQueryDTO wh = null)
		{
			List<SyncResult> list = new List<SyncResult>();
			string userSessionID = UserContext.GetUserSessionID();
			// All repositories, the unit of work and the common helper come from the container
			// returned for wh, which is passed by reference.
			IWmsWorkContext unityContainer = UnityTool.GetUnityContainer(ref wh);
			CrudRepository<inv_otransfer> crudRepository = unityContainer.Resolve<CrudRepository<inv_otransfer>>();
			CrudRepository<billing_payable> crudRepository2 = unityContainer.Resolve<CrudRepository<billing_payable>>();
			CrudRepository<billing_receivable> crudRepository3 = unityContainer.Resolve<CrudRepository<billing_receivable>>();
			CrudRepository<billing_payable_detail> crudRepository4 = unityContainer.Resolve<CrudRepository<billing_payable_detail>>();
			CrudRepository<billing_receivable_detail> crudRepository5 = unityContainer.Resolve<CrudRepository<billing_receivable_detail>>();
			CrudRepository<billing_invoice_status> crudRepository6 = unityContainer.Resolve<CrudRepository<billing_invoice_status>>();
			CrudRepository<inv_otransfer_status> crudRepository7 = unityContainer.Resolve<CrudRepository<inv_otransfer_status>>();
			CrudRepository<billing_contract> crudRepository8 = unityContainer.Resolve<CrudRepository<billing_contract>>();
			InvCommonMethod invCommonMethod = unityContainer.Resolve<InvCommonMethod>();
			DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
			UnitOfWork<scmwmsContext> obj = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();
			// With automatic change detection off, property edits are not picked up on commit, so
			// every changed entity below is passed to an explicit Update call.
			obj.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
			// Only orders with IS_BILLING "Y" are found; any other order falls through to the
			// exception at the end of the method.
			inv_otransfer dto = crudRepository.GetByQuery((inv_otransfer s) => s.OTRANSFER_ID == otransferid && s.IS_BILLING == "Y").FirstOrDefault();
			if (dto != null)
			{
				if (dto.OTRANSFER_STATUS_SC != InvOtransferStatus.Allocated)
				{
					throw new BusinessException(C.R("InboundInfoService_000328"));
				}
				// All status rows of the order are kept because the operation-flow value is
				// recomputed from them near the end.
				List<inv_otransfer_status> byQuery = crudRepository7.GetByQuery((inv_otransfer_status s) => s.ORDER_ID == otransferid);
				inv_otransfer_status inv_otransfer_status = byQuery.FirstOrDefault((inv_otransfer_status f) => f.STATUS == InvOtransferStatus.CostCheck);
				if (inv_otransfer_status == null)
				{
					throw new BusinessException(C.R("InvInfoService_000573"));
				}
				// A cost-check row that already has an end date means the step was finished, so
				// saving again is rejected.
				if (inv_otransfer_status.EXECUTE_E_DATE.HasValue && inv_otransfer_status.EXECUTE_E_DATE.HasValue)
				{
					throw new BusinessException(C.R("InvInfoService_000575"));
				}
				// Set only when the external deduction reports failure; it blocks the bill update
				// and the completion stamping that follow.
				bool deductionFailed = false;
				if (costDto.PAYMENT_MODE == "S100")
				{
					// The charge object falls back to the order's owners: BILLING_OWNER "10" uses
					// OWNER_ID, any other value uses TO_OWNER_ID.
					string str = dto.CHARGE_OBJECT_ID;
					if (string.IsNullOrEmpty(str))
					{
						str = ((dto.BILLING_OWNER == "10") ? dto.OWNER_ID : dto.TO_OWNER_ID);
					}
					// OTR_UDF8 "Y" marks a deduction that already succeeded, so a repeated save
					// does not deduct twice.
					if (dto.OTR_UDF8 != "Y")
					{
						// The arguments are sent as a JSON string array; the warehouse is the last
						// dot-separated part of WH_ID, so "A.B.W01" sends "W01". A null reply
						// counts as neither success nor failure and processing continues.
						SimpleJsonData simpleJsonData = SCMMessageClinet.GetInstance().ExcuteEvent("", C.R("InboundInfoService_000332"), loginUser.TTID, (new string[] { dto.OMS_TRANSFER_ID, C.R("InvInfoService_000576"), dto.OTRANSFER_ID, costDto.PAYMENT_COST.ToString(), dto.WH_ID.Split('.').LastOrDefault(), str, costDto.CHARGE_OBJECT_NAME, C.R("InvInfoService_000577"), loginUser.UserID }).JsonSerializer());
						if (simpleJsonData != null)
						{
							if (simpleJsonData.Flag)
							{
								dto.OTR_UDF8 = "Y";
								crudRepository.Update(dto);
								// Committed at once so the deduction flag survives even if a later
								// step throws.
								obj.Commit(true);
								_operationLogProcessor.Log(new OperationInfo
								{
									BussnessId = dto.OTRANSFER_ID,
									OperationModule = OperationModule.OTRANSFER,
									Operation = Operation.Deduction,
									IsCommit = true
								});
								list.Add(new SyncResult
								{
									WH_ID = "",
									DATA_ID = otransferid,
									IS_OK = "Y",
									ERROR_MSG = C.R("InboundInfoService_000337")
								});
							}
							else
							{
								_operationLogProcessor.Log(new OperationInfo
								{
									BussnessId = dto.OTRANSFER_ID,
									Status = OperationStatus.Failure,
									OperationModule = OperationModule.OTRANSFER,
									Operation = Operation.Deduction,
									IsCommit = true
								});
								// On failure the bill, its detail lines and its invoice-status
								// rows are deleted. Invoice type "10" is used for receivables and
								// "20" for payables. These deletions are saved by the final
								// commit.
								if (costDto.BILL_TYPE.ToLower() == "receivable")
								{
									crudRepository6.Delete((billing_invoice_status d) => d.INVOICE_ID == costDto.BILL_ID && d.INVOICE_TYPE == "10");
									crudRepository5.Delete((billing_receivable_detail d) => d.RECEIVABLE_ID == costDto.BILL_ID);
									crudRepository3.Delete((billing_receivable d) => d.RECEIVABLE_ID == costDto.BILL_ID);
								}
								else if (costDto.BILL_TYPE.ToLower() == "payable")
								{
									crudRepository6.Delete((billing_invoice_status d) => d.INVOICE_ID == costDto.BILL_ID && d.INVOICE_TYPE == "20");
									crudRepository4.Delete((billing_payable_detail d) => d.PAYABLE_ID == costDto.BILL_ID);
									crudRepository2.Delete((billing_payable d) => d.PAYABLE_ID == costDto.BILL_ID);
								}
								// Clearing the step's dates and IS_BILLING reopens the order; with
								// IS_BILLING "N" it no longer matches the lookup at the top of
								// this method.
								inv_otransfer_status.EXECUTE_B_DATE = null;
								inv_otransfer_status.EXECUTE_E_DATE = null;
								inv_otransfer_status.EXECUTE_BY = null;
								dto.IS_BILLING = "N";
								list.Add(new SyncResult
								{
									WH_ID = "",
									DATA_ID = otransferid,
									IS_OK = "N",
									ERROR_MSG = string.Format(C.R("InvInfoService_000579"), simpleJsonData.Msg)
								});
								deductionFailed = true;
							}
						}
					}
				}
				// Only modes 10, 30 and S100 update the bill; other modes go straight to
				// completing the cost-check step.
				if (!deductionFailed && (costDto.PAYMENT_MODE == "10" || costDto.PAYMENT_MODE == "30" || costDto.PAYMENT_MODE == "S100"))
				{
					// The bill status defaults to 10 and becomes the status of the last
					// invoice-status row stamped below.
					int num = 10;
					// Candidate rows are those with status 30 or lower, taken in SEQ_NO order so
					// the last stamped row is the latest step.
					List<billing_invoice_status> list2 = (from s in crudRepository6.GetByQuery((billing_invoice_status q) => q.INVOICE_ID == costDto.BILL_ID)
						orderby s.SEQ_NO
						where s.STATUS <= 30
						select s).ToList();
					if (list2 != null && list2.Count > 0)
					{
						foreach (billing_invoice_status item in list2)
						{
							// A row is stamped unless it has status 15, or mode is 30 and its
							// status is 20 or 30, or it already has a real execute date. Example:
							// unstamped rows 10, 15, 20 in mode 10 stamp 10 and 20, so num ends at
							// 20.
							if (item.STATUS != 15 && (!(costDto.PAYMENT_MODE == "30") || (item.STATUS != 30 && item.STATUS != 20)) && (!item.EXECUTE_DATE.HasValue || (item.EXECUTE_DATE.HasValue && item.EXECUTE_DATE.GetValueOrDefault() == default(DateTime))))
							{
								item.EXECUTE_DATE = DateTime.Now;
								item.EXECUTE_BY = loginUser.UserID;
								crudRepository6.Update(item);
								num = item.STATUS;
							}
						}
					}
					if (costDto.BILL_TYPE.ToLower() == "receivable")
					{
						billing_receivable receivableModel = crudRepository3.GetByID(costDto.BILL_ID);
						if (receivableModel == null)
						{
							throw new BusinessException(string.Format(C.R("InvInfoService_000580"), costDto.BILL_ID));
						}
						// If the contract auto-audits credence and mode is 30, the status-20 row
						// skipped by the loop is stamped here, and its status becomes the bill
						// status.
						if (crudRepository8.GetByQuery((billing_contract q) => q.CONTRACT_ID == receivableModel.CONTRACT_ID).FirstOrDefault().IS_AUTO_AUDIT_CREDENCE == "Y" && costDto.PAYMENT_MODE == "30")
						{
							billing_invoice_status billing_invoice_status = list2.FirstOrDefault((billing_invoice_status f) => f.STATUS == 20);
							if (billing_invoice_status != null)
							{
								billing_invoice_status.EXECUTE_DATE = DateTime.Now;
								billing_invoice_status.EXECUTE_BY = loginUser.UserID;
								crudRepository6.Update(billing_invoice_status);
								num = billing_invoice_status.STATUS;
							}
						}
						// The invoice number and derived status are written onto the receivable
						// together with who updated it and when.
						receivableModel.INVOICE_NO = costDto.INVOICE_NUMBER;
						receivableModel.STATUS = num;
						receivableModel.UPDATED_DATE = DateTime.Now;
						receivableModel.UPDATED_BY = loginUser.UserID;
						if (extraCosts != null && extraCosts.Count > 0)
						{
							int count = 0;
							// The single highest-LINE_ID detail is read through a one-row page
							// sorted descending, so new lines continue its numbering.
							billing_receivable_detail billing_receivable_detail = crudRepository5.GetByPage((billing_receivable_detail n) => n.RECEIVABLE_ID == costDto.BILL_ID, new PageInfo
							{
								PageSize = 1,
								SortField = "LINE_ID",
								SortDirection = "DESC"
							}, out count).FirstOrDefault();
							decimal num2 = ((billing_receivable_detail == null) ? 1 : (billing_receivable_detail.LINE_ID + 1.0m));
							foreach (billing_receivable_detail item2 in SCM.WMS7.DTO.AutoMapper.Map<CostInfoQueryDTO, billing_receivable_detail>(extraCosts))
							{
								item2.RECEIVABLE_STATUS_SC = ProcessStatus.New.ToString();
								item2.IS_SYS = "N";
								item2.LINE_ID = num2++;
								AutoFillModelData(item2, true);
								crudRepository5.Insert(item2);
								// The receivable total grows by each added line's charge, with a
								// null charge counted as 0.
								receivableModel.TOTAL_RECEIVABLE_CHARGE += item2.RECEIVABLE_CHARGE.GetValueOrDefault();
							}
						}
						crudRepository3.Update(receivableModel);
					}
					else
					{
						// Any BILL_TYPE other than "receivable" is handled as a payable here.
						billing_payable payableModel = crudRepository2.GetByID(costDto.BILL_ID);
						if (payableModel == null)
						{
							throw new BusinessException(string.Format(C.R("InvInfoService_000580"), costDto.BILL_ID));
						}
						if (crudRepository8.GetByQuery((billing_contract q) => q.CONTRACT_ID == payableModel.CONTRACT_ID).FirstOrDefault().IS_AUTO_AUDIT_CREDENCE == "Y" && costDto.PAYMENT_MODE == "30")
						{
							billing_invoice_status billing_invoice_status2 = list2.FirstOrDefault((billing_invoice_status f) => f.STATUS == 20);
							if (billing_invoice_status2 != null)
							{
								billing_invoice_status2.EXECUTE_DATE = DateTime.Now;
								billing_invoice_status2.EXECUTE_BY = loginUser.UserID;
								crudRepository6.Update(billing_invoice_status2);
								num = billing_invoice_status2.STATUS;
							}
						}
						payableModel.INVOICE_NO = costDto.INVOICE_NUMBER;
						payableModel.STATUS = num;
						payableModel.UPDATED_DATE = DateTime.Now;
						payableModel.UPDATED_BY = loginUser.UserID;
						if (extraCosts != null && extraCosts.Count > 0)
						{
							int count2 = 0;
							billing_payable_detail billing_payable_detail = crudRepository4.GetByPage((billing_payable_detail n) => n.PAYABLE_ID == costDto.BILL_ID, new PageInfo
							{
								PageSize = 1,
								SortField = "LINE_ID",
								SortDirection = "DESC"
							}, out count2).FirstOrDefault();
							// Payable numbering follows the same rule: the highest existing line
							// plus one, or 1 when there are none.
							decimal num3 = ((billing_payable_detail == null) ? 1 : (billing_payable_detail.LINE_ID + 1.0m));
							foreach (billing_payable_detail item3 in SCM.WMS7.DTO.AutoMapper.Map<CostInfoQueryDTO, billing_payable_detail>(extraCosts))
							{
								item3.PAYABLE_STATUS_SC = ProcessStatus.New.ToString();
								item3.IS_SYS = "N";
								item3.LINE_ID = num3++;
								AutoFillModelData(item3, true);
								crudRepository4.Insert(item3);
								// The payable total grows by each added line's charge, with a null
								// charge counted as 0.
								payableModel.TOTAL_RPAYABLE_CHARGE += item3.PAYABLE_CHARGE.GetValueOrDefault();
							}
						}
						crudRepository2.Update(payableModel);
					}
				}
				if (!deductionFailed)
				{
					// An existing begin date is kept and the end date set to now, closing the
					// step; the order moves to CostCheck.
					inv_otransfer_status.EXECUTE_B_DATE = inv_otransfer_status.EXECUTE_B_DATE ?? DateTime.Now;
					inv_otransfer_status.EXECUTE_E_DATE = DateTime.Now;
					dto.OTRANSFER_STATUS_SC = InvOtransferStatus.CostCheck;
				}
				// Updated on both paths so that either the completion dates or the cleared dates
				// are saved.
				crudRepository7.Update(inv_otransfer_status);
				// The operation-flow value is rebuilt from the status rows read earlier.
				dto.INV_OTRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(otransferid, dto.INV_OTRANSFER_OPERATION_FLOW, byQuery, "INVOTRANSFER", false);
				crudRepository.Update(dto);
				CommonMethod.GetSysCodeDictonary("OTransferStatus", unityContainer);
				_operationLogProcessor.Log(new OperationInfo
				{
					BussnessId = dto.OTRANSFER_ID,
					OperationModule = OperationModule.OTRANSFER,
					Operation = Operation.CostCheck
				});
				// Saves both outcomes; on the failure path this persists the deletions and the
				// reopened step before the error is raised.
				obj.Commit(true);
			}
			else
			{
				throw new BusinessException(C.R("InboundInfoService_000342"));
			}
			// Failure is reported only after the commit, so the caller gets the deduction error
			// while the reverted state is already saved.
			if (list.FirstOrDefault((SyncResult f) => f.IS_OK == "N") != null)
			{
				throw new BusinessException(list.FirstOrDefault((SyncResult f) => f.IS_OK == "N").ERROR_MSG);
			}
		}

        /// <summary>
        /// Prepares a serial-number record: status 10, a QR code copied from the serial number, and
        /// the common audit fields filled by AutoFillModelData.
        /// </summary>
        private void TrimSerialNoModel(inv_serial n)
        {
            n.SERIAL_STATUS = 10;

            //默认二维码为序列自编码
            n.SERIAL_QR_CODE = n.SERIAL_NO;

            AutoFillModelData(n, true);
        }
        /// <summary>
        /// Rewrites the condition's field name through GetDbField, passing a map from four entity
        /// types to their table names.
        /// </summary>
        private void ResetDbFieldNames(ConditionItem f)
        {
            f.Field = GetDbField(f.Field, new Dictionary<Type, string>
            {
                {
                    typeof(inv_lot_loc_lpn_case),
                    "INV_LOT_LOC_LPN_CASE"
                },

                {
                    typeof(lot_attribute),
                    "LOT_ATTRIBUTE"
                },

                {
                    typeof(sku),
                    "SKU"
                },

                {
                    typeof(lpn),
                    "LPN"
                }
            });
        }
    }
}
