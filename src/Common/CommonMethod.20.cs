/*
 * Forces an inbound receipt ("IN") or an outbound shipping order ("OT") through one workflow step,
 * given by execstep. The method resolves repositories, a unit of work and a helper from a
 * warehouse-scoped context, runs the matching status check, and overwrites status codes on the
 * header and its related rows. It then marks the matching process-list step complete, recomputes
 * the stored operation-flow value with GetOperationFlowStatus, logs the forced operation and
 * commits. Any other type value matches no case, so only the context is resolved.
 */
using System;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.Common
{
	public partial class CommonMethod
	{
		/// <summary>
		/// 强制执行流程
		/// </summary>
		public static void CoerciveExcuteFlow(string type, string id, int execstep, WHConfigQueryDTO wh = null)
		{
			// wh is passed by reference, so this call may change it before the later wh == null
			// checks choose the warehouse id passed to the status checks.
			IWmsWorkContext context = UnityTool.GetUnityContainer(ref wh);
			switch (type)
			{
				case "IN"://入库流程
					#region Start 入库流程
					CrudRepository<receipt> receiptItem = context.Resolve<CrudRepository<receipt>>();
					CrudRepository<receipt_detail> receiptDetailItem = context.Resolve<CrudRepository<receipt_detail>>();
					CrudRepository<qc> qcItem = context.Resolve<CrudRepository<qc>>();
					CrudRepository<qc_detail> qcDetailItem = context.Resolve<CrudRepository<qc_detail>>();
					CrudRepository<qc_detail_history> qcDetailHistoryItem = context.Resolve<CrudRepository<qc_detail_history>>();
					CrudRepository<putaway_detail> putawayDetailItem = context.Resolve<CrudRepository<putaway_detail>>();
					CrudRepository<putaway_task_detail> putawayTaskDetailItem = context.Resolve<CrudRepository<putaway_task_detail>>();
					CrudRepository<receipt_process> receiptProcessItem = context.Resolve<CrudRepository<receipt_process>>();
					CrudRepository<receipt_process_list> receiptProcessListItem = context.Resolve<CrudRepository<receipt_process_list>>();
					UnitOfWork<scmwmsContext> work = context.Resolve<UnitOfWork<scmwmsContext>>();
					InboundCommonMethod commMethod = context.Resolve<InboundCommonMethod>();
					try
					{
						#region 1 单据状态检查 
						// The process record is the entry condition: without one the branch throws
						// Common_000044 and nothing is updated.
						receipt_process rocordItem = receiptProcessItem.GetByID(id);
						if (rocordItem != null)
						{
							CheckReceiptStatus(id, execstep, false, true, wh == null ? string.Empty : wh.WH_GID);
							// Steps 50 and 60 set QC or putaway status instead of the receipt
							// status; every other step writes a receipt status code.
							if (execstep != 50 && execstep != 60)
							{
								// Stays 10 for any step not listed below. For example, execstep 10
								// writes 10, while execstep 30 writes ReceiptStatus.Palletized to
								// the header and to each of its detail rows.
								int receiptstatus = 10;
								switch (execstep)
								{
									case 20:
										receiptstatus = ReceiptStatus.Arrival;
										break;
									case 30:
										receiptstatus = ReceiptStatus.Palletized;
										break;
									case 40:
										receiptstatus = ReceiptStatus.Received;
										break;
								}
								// If no receipt row exists, no status is written, but the step is
								// still marked complete below.
								receipt receipt_mp = receiptItem.GetByID(id);
								if (receipt_mp != null)
								{
									receipt_mp.RECEIPT_STATUS_SC = receiptstatus;
									AutoFillModelData(receipt_mp, context);
									receiptItem.Update(receipt_mp);
									var receiptDetailList = receiptDetailItem.GetByQuery(q => q.RECEIPT_ID == id);
									foreach (var receiptDetail in receiptDetailList.ToList())
									{
										receiptDetail.RECEIPT_STATUS_SC = receiptstatus;
										AutoFillModelData(receiptDetail, context);
										receiptDetailItem.Update(receiptDetail);
									}
								}
							}
							else
							{
								switch (execstep)
								{
									case 50:
										{
											// Matches a QC either by its own id or by the receipt
											// id, and only the first match is updated.
											var qcModel = qcItem.GetByQuery(q => q.QC_ID == id || q.RECEIPT_ID == id).FirstOrDefault();
											if (qcModel != null)
											{
												qcModel.QC_STATUS_SC = QcStatus.Complete;
												AutoFillModelData(qcModel, context);
												qcItem.Update(qcModel);
												var qcDetailList = qcDetailItem.GetByQuery(q => q.QC_ID == qcModel.QC_ID);
												foreach (var qcDetail in qcDetailList.ToList())
												{
													qcDetail.QC_STATUS_SC = QcStatus.Complete;
													AutoFillModelData(qcDetail, context);
													qcDetailItem.Update(qcDetail);
												}
												var qcDetailHistoryList = qcDetailHistoryItem.GetByQuery(q => q.QC_ID == qcModel.QC_ID);
												foreach (var qcDetailHistory in qcDetailHistoryList.ToList())
												{
													qcDetailHistory.STATUS_SC = QcStatus.Complete;
													AutoFillModelData(qcDetailHistory, context);
													qcDetailHistoryItem.Update(qcDetailHistory);
												}
												// Switches id to the QC's receipt id, so the
												// process-list lookup and the operation log below
												// use the receipt. This matters when the caller
												// passed a QC id.
												id = qcModel.RECEIPT_ID;
											}
										}
										break;
									case 60:
										{
											// Only the putaway status is set here;
											// RECEIPT_STATUS_SC is left unchanged.
											receipt receipt_mp = receiptItem.GetByID(id);
											if (receipt_mp != null)
											{
												receipt_mp.PT_STATUS_SC = PutawayStatus.Complete;
												AutoFillModelData(receipt_mp, context);
												receiptItem.Update(receipt_mp);
												//Putaway_detail
												var putawayDetailList = putawayDetailItem.GetByQuery(q => q.RECEIPT_ID == id);
												foreach (var putawayDetail in putawayDetailList.ToList())
												{
													putawayDetail.PT_STATUS_SC = PutawayStatus.Complete;
													AutoFillModelData(putawayDetail, context);
													putawayDetailItem.Update(putawayDetail);
												}
												//putaway_task_detail
												var putawayTaskDetailList = putawayTaskDetailItem.GetByQuery(q => q.RECEIPT_ID == id);
												foreach (var putawayTaskDetail in putawayTaskDetailList.ToList())
												{
													putawayTaskDetail.PT_STATUS_SC = PutawayStatus.Complete;
													AutoFillModelData(putawayTaskDetail, context);
													putawayTaskDetailItem.Update(putawayTaskDetail);
												}
											}
										}
										break;
								}
							}
							//2 ReceiptOperation
							var stepList = receiptProcessListItem.GetByQuery(q => q.RECEIPT_ID == id).OrderBy(o => o.SEQ_NO).ToList();
							// The first step whose code equals execstep is completed. If none
							// matches, Common_000043 is thrown before Commit, so the status writes
							// above are never committed.
							var stepMpItem = stepList.FirstOrDefault(q => q.RECEIPT_ID == id && q.EXECUTE_RPSTEP_SC == execstep);
							if (stepMpItem != null)
							{
								stepMpItem.PROCESS_STATUS = ProcessStatus.Complete;
								stepMpItem.EXECUTE_E_DATE = DateTime.Now;
								// Keeps an existing begin date and fills it with the current time
								// only when the step never started.
								stepMpItem.EXECUTE_B_DATE = stepMpItem.EXECUTE_B_DATE ?? DateTime.Now;
								receiptProcessListItem.Update(stepMpItem);
								rocordItem.RECEIPT_OPERATION_FLOW = GetOperationFlowStatus(id, rocordItem.RECEIPT_OPERATION_FLOW, stepList, "IN");
								receiptProcessItem.Update(rocordItem);
								// Logs the forced exit under message key Common_000042 with the
								// step description, using the same context and unit of work.
								commMethod.ReceiptOperationNew(id, string.Empty, stepMpItem.EXECUTE_RPSTEP_DESCR, string.Empty, "Common_000042", context, work);//强制退出执行流程
							}
							else
							{
								throw new BusinessException(C.R("Common_000043"));
							}
							// Reached only after every update and the log call succeed.
							work.Commit(true);
						}
						else
						{
							throw new BusinessException(C.R("Common_000044"));
						}
						#endregion
					}
					catch (Exception e)
					{
						// Any failure is rethrown as a BusinessException carrying only the
						// message, so the original exception type and stack trace are lost.
						throw new BusinessException(e.Message);
					}
					#endregion
					break;
				// Unlike the inbound branch, this branch has no try/catch, so exceptions reach the
				// caller unchanged.
				case "OT"://出库流程
					#region Start 出库流程
					CrudRepository<shipping_order> shippingOrderItem = context.Resolve<CrudRepository<shipping_order>>();
					CrudRepository<shipping_order_detail> shippingOrderDetailItem = context.Resolve<CrudRepository<shipping_order_detail>>();
					CrudRepository<shipping_pick_detail> shippingPickDetailItem = context.Resolve<CrudRepository<shipping_pick_detail>>();
					CrudRepository<shipping_detail_history> shippingDetailHistoryItem = context.Resolve<CrudRepository<shipping_detail_history>>();
					CrudRepository<shipping_stockup_detail> shippingstockupDetailItem = context.Resolve<CrudRepository<shipping_stockup_detail>>();
					CrudRepository<shipping_process> shippingProcessItem = context.Resolve<CrudRepository<shipping_process>>();
					CrudRepository<shipping_process_list> shippingProcessListItem = context.Resolve<CrudRepository<shipping_process_list>>();
					UnitOfWork<scmwmsContext> workOT = context.Resolve<UnitOfWork<scmwmsContext>>();
					OutboundCommonMethod commMethodOT = context.Resolve<OutboundCommonMethod>();
					// Without a shipping process record the branch throws Common_000044 and
					// updates nothing.
					shipping_process rocordItemOT = shippingProcessItem.GetByID(id);
					if (rocordItemOT != null)
					{
						CheckShippingOrderStatus(id, execstep, false, true, wh == null ? string.Empty : wh.WH_GID);
						// Step 80 only marks the stock-up rows as Stockup and leaves the order
						// status unchanged.
						if (execstep != 80)
						{
							// Stays 10 for unlisted steps such as 10 or 70. For example, execstep
							// 90 writes OrderStatus.Weighted to the order, its detail, pick and
							// history rows.
							int OrderStatus = 10;
							switch (execstep)
							{
								case 20:
									OrderStatus = DTO.Enum.OrderStatus.Allocated;
									break;
								case 30:
									OrderStatus = DTO.Enum.OrderStatus.Picked;
									break;
								case 40:
									OrderStatus = DTO.Enum.OrderStatus.Reviewed;
									break;
								case 90:
									OrderStatus = DTO.Enum.OrderStatus.Weighted;
									break;
								case 50:
									OrderStatus = DTO.Enum.OrderStatus.Hands;
									break;
								case 60:
									OrderStatus = DTO.Enum.OrderStatus.Shipped;
									break;
							}
							// If the order row is missing, none of the related rows are updated
							// either, but the step is still completed below.
							shipping_order shipping_mp = shippingOrderItem.GetByID(id);
							if (shipping_mp != null)
							{
								shipping_mp.ORDER_STATUS_SC = OrderStatus;
								AutoFillModelData(shipping_mp, context);
								shippingOrderItem.Update(shipping_mp);
								var shippingOrderDetailList = shippingOrderDetailItem.GetByQuery(q => q.SHIPPING_ORDER_ID == id);
								foreach (var shippingOrderDetail in shippingOrderDetailList.ToList())
								{
									shippingOrderDetail.ORDER_STATUS_SC = OrderStatus;
									AutoFillModelData(shippingOrderDetail, context);
									shippingOrderDetailItem.Update(shippingOrderDetail);
								}
								var shippingPickDetailList = shippingPickDetailItem.GetByQuery(q => q.SHIPPING_ORDER_ID == id);
								foreach (var shippingPickDetail in shippingPickDetailList.ToList())
								{
									shippingPickDetail.ORDER_STATUS_SC = OrderStatus;
									AutoFillModelData(shippingPickDetail, context);
									shippingPickDetailItem.Update(shippingPickDetail);
								}
								var shippingHistoryList = shippingDetailHistoryItem.GetByQuery(q => q.SHIPPING_ORDER_ID == id);
								foreach (var shippingHistory in shippingHistoryList.ToList())
								{
									shippingHistory.ORDER_STATUS_SC = OrderStatus;
									AutoFillModelData(shippingHistory, context);
									shippingDetailHistoryItem.Update(shippingHistory);
								}
							}
						}
						else
						{
							var shippingstockupDetailList = shippingstockupDetailItem.GetByQuery(q => q.SHIPPING_ORDER_ID == id);
							foreach (var shippingstockupDetail in shippingstockupDetailList)
							{
								shippingstockupDetail.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
								AutoFillModelData(shippingstockupDetail, context);
								shippingstockupDetailItem.Update(shippingstockupDetail);
							}
						}
						// Outbound steps are keyed by ORDER_ID and EXECUTE_OPSTEP_SC, unlike the
						// receipt fields used in the inbound branch.
						var stepList = shippingProcessListItem.GetByQuery(q => q.ORDER_ID == id).OrderBy(o => o.SEQ_NO).ToList();
						var stepMpItem = stepList.FirstOrDefault(q => q.ORDER_ID == id && q.EXECUTE_OPSTEP_SC == execstep);
						if (stepMpItem != null)
						{
							stepMpItem.PROCESS_STATUS = ProcessStatus.Complete;
							stepMpItem.EXECUTE_E_DATE = DateTime.Now;
							stepMpItem.EXECUTE_B_DATE = stepMpItem.EXECUTE_B_DATE ?? DateTime.Now;
							shippingProcessListItem.Update(stepMpItem);
							// "OT" tells GetOperationFlowStatus to build the outbound flow value
							// from the ordered step list.
							rocordItemOT.ORDER_OPERATION_FLOW = GetOperationFlowStatus(id, rocordItemOT.ORDER_OPERATION_FLOW, stepList, "OT");
							shippingProcessItem.Update(rocordItemOT);
							commMethodOT.ShippingOrderOperationNew(id, string.Empty, stepMpItem.EXECUTE_OPSTEP_DESCR, string.Empty, "Common_000042", context, workOT);//强制退出执行流程
						}
						else
						{
							// With no matching step the exception comes before Commit, so the
							// status writes above stay uncommitted.
							throw new BusinessException(C.R("Common_000043"));
						}
						// Commits the order, row, step and flow updates together with the logged
						// operation.
						workOT.Commit(true);
					}
					else
					{
						throw new BusinessException(C.R("Common_000044"));
					}
					#endregion
					break;
			}
		}
	}
}
