/*
 * Assembly-order operations on one service whose per-order state (_assemblyOrder, PutawayDetails)
 * is filled by Init and the cancel overload before being read. Batch cancel and billing revoke run
 * each order in its own database transaction and collect a SyncResult per order instead of
 * stopping at the first failure. A manual putaway records a putaway line, posts it to inventory as
 * a putaway task and advances the order status in one transaction. A stock check compares each
 * assembly line with available inventory on the same lot and SKU, and a handover call marks picked
 * lines on one LPN as handed over.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;

using SCM.WMS7.DTO.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.ExceptionEx;
using Newtonsoft.Json;
using SCM.WMS7.Model.Common.Extension;
using Quantum.Framework;
using Quantum.Applications;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.OperationLog;
using System.Collections.Concurrent;
using SCM.WMS7.Service.VAS;

namespace SCM.WMS7.Service
{
	/// <summary>
	/// 加工单Service
	/// </summary>
	public partial class AssemblyService : BaseVasService, IAssemblyService, IHasGenerateLot
	{

		/// <summary>
		/// 表示属性（IsStandardAssembly、InheritedLotList）是否满足  全集 或 无
		/// </summary>
		/// <returns></returns>
		private bool IsMultiLotProcess()
		{
			// True for a single inherited lot only when the assembly is standard and lot
			// attributes may be modified; any count above one, or any non-standard assembly, is
			// true regardless of the other flags. With zero inherited lots and a standard assembly
			// it is false.
			return (InheritedLotList.Count == 1 && IsStandardAssembly && IsCanModifyLotAttribute) || InheritedLotList.Count > 1 || !IsStandardAssembly;
		}

		#region 取消上架（生成批量组装单任务）
		/// <summary>
		/// 取消上架（生成批量组装单任务）
		/// </summary>
		/// <param name="assemblyIdList"></param>
		/// <returns></returns>
		public List<SyncResult> CancelAssemblyOrder(List<string> assemblyIdList)
		{
			List<SyncResult> resultList = new List<SyncResult>();
			// A null or empty list yields one failed result with no DATA_ID rather than an empty
			// list.
			if (assemblyIdList == null || !assemblyIdList.Any())
			{
				resultList.Add(new SyncResult { IS_OK = "N", ERROR_MSG = C.R("VAS_000066") });
				return resultList;
			}
			foreach (var assemblyId in assemblyIdList)
			{
				var curResult = new SyncResult { IS_OK = "N", DATA_ID = assemblyId };
				using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
				{
					try
					{
						// The log below takes its id from the _assemblyOrder field rather than
						// from assemblyId, so it relies on this overload leaving that field on the
						// current order.
						CancelAssemblyOrder(assemblyId);
						_operationLogProcessor.Log(new OperationInfo()
						{
							BussnessId = this._assemblyOrder.ASSEMBLY_ID,
							OperationModule = OperationModule.ASSEMBLY,
							Operation = Operation.CancelAssemble
						});
						// The unit of work is flushed inside the open transaction, and the cancel
						// message is sent only after both commits, so a failed order sends
						// nothing.
						_unitofWork.Commit();
						trans.Commit();
						SendCancelAssemblyMessage();
						curResult.IS_OK = "Y";
					}
					catch (Exception ex)
					{
						curResult.ERROR_MSG = assemblyId + "," + ex.Message;
						// Reset drops the unit of work's pending changes so they do not carry into
						// the next id's transaction.
						_unitofWork.Reset();
						trans.Rollback();
					}
				}
				// Each id gets its own result, including duplicates, which are processed again.
				resultList.Add(curResult);
			}
			return resultList;
		}

		private void DeleteAssemblyDetail(List<assembly_detail> detailList)
		{
			foreach (var detail in detailList)
			{
				_repo.Delete(detail);
			}
		}




		private void CheckAssemblydetail(List<assembly_detail> details)
		{
			if (!StringHelper.IsEmpty(details))
			{
				foreach (var ddetail in details)
				{
					// AsNoTracking means the quantity rewrites in the filter below change only
					// these in-memory rows, never the stored inventory.
					var inv = _unitofWork.DataContext.vinventory.AsNoTracking().Where(n => n.LOT == ddetail.LOT && n.SKU_ID == ddetail.SKU_ID && n.AVAILABLE_QTY > 0).ToList();
					inv = inv.Where(s =>
					{
						// r is taken before the null defaults, so a row stays only if it alone
						// holds at least ASSEMBLY_QTY. Example: needing 5 with rows at 3 and 6
						// keeps only the row with 6.
						var r = s.AVAILABLE_QTY >= ddetail.ASSEMBLY_QTY;
						s.AVAILABLE_QTY = !s.AVAILABLE_QTY.HasValue ? 0 : s.AVAILABLE_QTY;
						s.ASSEMBLED_QTY = !s.ASSEMBLED_QTY.HasValue ? 0 : s.ASSEMBLED_QTY;
						if (s.AVAILABLE_QTY >= 0 && s.ASSEMBLED_QTY > 0)
						{
							if (s.AVAILABLE_QTY < 0)
							{
								if (s.AVAILABLE_QTY.Value - s.ASSEMBLED_QTY.Value >= ddetail.ASSEMBLY_QTY)
								{
									s.AVAILABLE_QTY = s.AVAILABLE_QTY.HasValue ? s.AVAILABLE_QTY.Value - s.ASSEMBLED_QTY.Value : s.ASSEMBLED_QTY.Value;
								}
								else
								{
									if (s.AVAILABLE_QTY.HasValue && s.AVAILABLE_QTY.Value == 0)
									{
										s.AVAILABLE_QTY = s.ASSEMBLED_QTY.Value;
									}
									else
									{
										s.AVAILABLE_QTY = s.AVAILABLE_QTY.Value < 0 ? (s.AVAILABLE_QTY.Value - s.ASSEMBLED_QTY.Value) * -1 : (s.AVAILABLE_QTY.HasValue ? s.AVAILABLE_QTY.Value : s.ASSEMBLED_QTY.Value);
									}
								}
							}
							else
							{
								s.AVAILABLE_QTY = s.AVAILABLE_QTY.HasValue ? s.AVAILABLE_QTY.Value : s.ASSEMBLED_QTY.Value;
							}
						}
						return r;
					}).ToList();
					// The LPN and case filters apply only when the line names them and some rows
					// are left, narrowing to that exact container.
					if (!StringHelper.IsEmpty(inv) && !CommonMethod.CheckIsNull(ddetail.LPN_ID))
					{
						inv = inv.Where(s => s.LPN_ID == ddetail.LPN_ID).ToList();
					}
					if (!StringHelper.IsEmpty(inv) && !CommonMethod.CheckIsNull(ddetail.CASE_ID))
					{
						inv = inv.Where(s => s.CASE_ID == ddetail.CASE_ID).ToList();
					}
					if (StringHelper.IsEmpty(inv))
					{
						throw new BusinessException(C.R($"货品:{ddetail.SKU_ID} 库存不足"));
					}
					// Final check on the remaining rows: with the single row of 6 and a need of 5
					// it passes; with no row left the check above has already thrown.
					decimal? ty = inv.Sum(s => s.AVAILABLE_QTY);
					decimal? nm = ddetail.ASSEMBLY_QTY;
					if (ty < nm)
					{
						throw new BusinessException(C.R($"货品:{ddetail.SKU_ID} 库存不足"));
					}
				}
			}
		}
		#endregion 取消上架（生成批量组装单任务）

		#region 手工上架
		/// <summary>
		/// 手工上架
		/// </summary>
		/// <param name="putawayDto">上架数据</param>
		public string AssemblyManualPutaway(AssemblyPutawayDetailQueryDTO putawayDto)
		{
			string responseMsg = string.Empty;
			//初始化加工单，检查加工单
			Init(putawayDto.ASSEMBLY_ID);
			CheckExist();
			// Only orders in the assembled or partly put-away states may be put away manually.
			CheckOrderStatus(AssemblyOrderStatus.Assemlby, AssemblyOrderStatus.PartPutaway);

			//检查加工单明细，必须存在且不能被关闭
			var sourceDetail = _repo.Get<assembly_detail>(s => s.ASSEMBLY_ID == putawayDto.ASSEMBLY_ID && s.LINE_ID == putawayDto.LINE_ID, false);
			// A closed line returns the localized message instead of throwing, and a missing line
			// falls through to return an empty string with nothing written.
			if (sourceDetail != null && sourceDetail.PT_STATUS_SC == PutawayStatus.Closed.ToString())
			{
				return C.R("VAS_000069");
			}

			if (sourceDetail != null)
			{
				//创建加工上架单
				var putawayDetail = new assembly_putaway_detail
				{
					WH_ID = sourceDetail.WH_ID,
					ASSEMBLY_PICK_ID = _genService.GenNextNumStr("ASSEMBLY_PICK_DETAIL", null),
					ASSEMBLY_ID = sourceDetail.ASSEMBLY_ID,
					LINE_ID = sourceDetail.LINE_ID,
					PT_STATUS_SC = PutawayStatus.Processing.ToString(),
					OWNER_ID = sourceDetail.OWNER_ID,
					SKU_OWNER_ID = sourceDetail.SKU_OWNER_ID,
					SKU_ID = sourceDetail.SKU_ID,
					SKU_NAME = sourceDetail.SKU_NAME,
					PUTAWAY_QTY = Convert.ToDecimal(putawayDto.PUTAWAY_QTY),
					LOC = sourceDetail.LOC,
					LPN_ID = sourceDetail.LPN_ID,
					CASE_ID = sourceDetail.CASE_ID,
					LOT = sourceDetail.LOT,
					KEY_LOT = sourceDetail.KEY_LOT,
					TO_LOC = putawayDto.TO_LOC,
					TO_CASE_ID = sourceDetail.CASE_ID,
					TO_LPN_ID = sourceDetail.LPN_ID,
				};
				// Null defaults and audit fields are filled before the transaction opens, so these
				// steps are not rolled back.
				CommonMethod.ConvertNULL(putawayDetail, true);
				this.AutoFillModelData(putawayDetail);

				using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
				{
					try
					{
						_repo.Insert(putawayDetail);
						// The new line is added to the service's PutawayDetails as well as
						// inserted.
						PutawayDetails.Add(putawayDetail);
						//插入自动上架任务
						var autoPutawayTask = WmsAutoMapper.Mapper.Map<assembly_putaway_detail, putaway_task_detail>(putawayDetail);
						autoPutawayTask.PUTAWAY_QTY = putawayDetail.PUTAWAY_QTY;
						// The task keeps the source lot and key lot, so the stock is put away
						// without changing lot.
						autoPutawayTask.TO_LOT = putawayDetail.LOT;
						autoPutawayTask.TO_KEY_LOT = putawayDetail.KEY_LOT;
						// The inventory posting runs in the same transaction as the insert, so a
						// failure here also rolls back the putaway line.
						_invTransRecord.ExecuteSpInventory(_unitofWork, autoPutawayTask, nameof(putaway_task_detail), "Y", InvOperationType.PutawayTask, CommonMethod.GetDecValue(putawayDetail.PUTAWAY_QTY));
						//更新加工单状态
						sourceDetail.PT_STATUS_SC = ProcessStatus.Processing.ToString();
						_repo.Update(sourceDetail);

						//更新加工单明细状态（如果加工单明细全部上架则更改加工单状态）
						UpdateOrderStatus(AssemblyOrderStatus.Putaway, true);

						//记录操作历史
						_operationLogProcessor.Log(new OperationInfo()
						{
							BussnessId = this._assemblyOrder.ASSEMBLY_ID,
							OperationModule = OperationModule.ASSEMBLY,
							Operation = Operation.CreatePutawayTask
						});

						// An empty return means success; any exception is rolled back and its
						// message returned to the caller.
						_unitofWork.Commit();
						trans.Commit();
					}
					catch (Exception ex)
					{
						trans.Rollback();
						responseMsg += ex.Message;
					}
				}
			}
			return responseMsg;
		}
		#endregion

		/// <summary>
		/// 撤销计费: deletes the billing invoice (business type of the assembly order billing) of each
		/// billed assembly order and marks it unbilled, one transaction an order, as the other order
		/// services revoke theirs; a failure is reported in that order's result.
		/// </summary>
		public List<SyncResult> RevokerBillingInvoice(List<string> assemblyIds)
		{
			var result = new List<SyncResult>();
			var billingService = _unity.Resolve<BillingService>();
			// Ids with no matching order are skipped and get no result entry.
			foreach (var order in _repo.GetByQuery<assembly_order>(x => assemblyIds.Contains(x.ASSEMBLY_ID)))
			{
				// using var disposes the transaction at the end of each loop pass, keeping one
				// order's failure from affecting the next.
				using var tran = _unitofWork.DataContext.Database.BeginTransaction();
				try
				{
					if (order.IS_BILLING != "Y")
					{
						// An order not marked billed fails with Inv_000176 and is reported through
						// the catch below.
						throw new BusinessException(string.Format(C.R("Inv_000176"), order.ASSEMBLY_ID));
					}
					billingService.DeleteBillingInvoice(order.ASSEMBLY_ID, new SCM.WMS7.Service.Common.Processor.BillingCharge.BillingChargeParaBuildAssemblyOrder().BusinessType);
					order.IS_BILLING = "N";
					_repo.Update(order);
					_unitofWork.Commit();
					tran.Commit();
					result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = order.ASSEMBLY_ID });
					// The deletion message is sent only after both commits succeed.
					billingService.SendMessageForDeleteBillingInvoice();
				}
				catch (Exception ex)
				{
					tran.Rollback();
					result.Add(new SyncResult() { IS_OK = "N", DATA_ID = order.ASSEMBLY_ID, ERROR_MSG = ex.Message });
				}
			}
			return result;
		}

		/// <summary>
		/// Hands over the picked lines of assembly order v.ORDER_ID on the LPN v.LPN_ID (their
		/// TO_LPN_ID): each one still New gets HANDOVER_STATUS_SC Handover; gives the pick lines
		/// handed over (ASSEMBLY_PICK_IDs, comma-separated).
		/// </summary>
		public string UpdateAssemblyPickDetailQueryDto(HandoverDTO v)
		{
			// Only lines with a positive picked quantity that are still in the new handover state
			// match, so calling again for the same LPN updates nothing.
			var picks = _repo.GetByQuery<assembly_pick_detail>(q => q.ASSEMBLY_ID == v.ORDER_ID && q.TO_LPN_ID == v.LPN_ID && q.PICKED_QTY > 0 && q.HANDOVER_STATUS_SC == HandOverStatusEnum.New);
			foreach (var pick in picks)
			{
				pick.HANDOVER_STATUS_SC = HandoverStatus.Handover;
				AutoFillModelData(pick);
				_repo.Update(pick);
			}
			// All updates are committed together without an explicit transaction; when nothing
			// matches, an empty string is returned.
			_unitofWork.Commit();
			return string.Join(",", picks.Select(p => p.ASSEMBLY_PICK_ID));
		}
	}
}
