/*
 * Confirms value-added (VAS) put-away in one batch, and holds smaller helpers for editing VAS
 * orders, filling default lot attributes and screening finish lines. The batch confirm stores its
 * request in _putawayDto, runs the loading and check steps that fill _vasDetails and _orders, and
 * has BuildPutawayDetails split the quantity into put-away lines. It then writes each order's
 * lines, stock moves, status and log inside one database transaction. Every failure comes back to
 * the caller as a result with EXEC_RESULT "N" instead of an exception.
 */
namespace SCM.WMS7.Service {
	using Dapper;
	using FluentFTP;
	using Microsoft.AspNetCore.Http;
	using Microsoft.EntityFrameworkCore;
	using Microsoft.EntityFrameworkCore.Internal;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using Quantum.Entities;
	using Quantum.Framework;
	using Quantum.FrameWorkCore;
	using Quantum.FrameWorkCore.EFEx;
	using Quantum.FrameWorkCore.ExceptionEx;
	using Quantum.FrameWorkCore.Log;
	using Quantum.FrameWorkCore.WebUI;
	using SCM.Contract.Cloud;
	using SCM.Contract.TMS7;
	using SCM.WMS7.DTO;
	using SCM.WMS7.DTO.DataType;
	using SCM.WMS7.DTO.Edit;
	using SCM.WMS7.DTO.Edit.Invt;
	using SCM.WMS7.DTO.Enum;
	using SCM.WMS7.DTO.Help;
	using SCM.WMS7.DTO.List;
	using SCM.WMS7.DTO.List.Edo;
	using SCM.WMS7.DTO.List.Inbound;
	using SCM.WMS7.DTO.Other;
	using SCM.WMS7.DTO.Query;
	using SCM.WMS7.DTO.Query.Vas;
	using SCM.WMS7.Model.Models;
	using SCM.WMS7.Service;
	using SCM.WMS7.Service.Common;
	using SCM.WMS7.Service.Common.BaseStation;
	using SCM.WMS7.Service.Common.EFEx;
	using SCM.WMS7.Service.Common.Help.Shipment;
	using SCM.WMS7.Service.Common.Help.SystemLog;
	using SCM.WMS7.Service.Eidt;
	using SCM.WMS7.Service.Extension;
	using SCM.WMS7.Service.IService;
	using SCM.WMS7.Service.OperationLog;
	using SCM.WMS7.Service.VAS;
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using System.Reflection;
	using System.Security;

	/// <summary>
	/// 增值作业
	/// </summary>
	public partial class VasOrderService : BaseVasService, IVasOrderService {

		/// <summary>
		/// 确认
		/// </summary>
		public WebApiResult BatchVasPutawayConfirm(VasPutawayDetailQueryDTO putawayDto) {
			// Kept in a field because BuildPutawayDetails reads PUTAWAY_QTY and TO_LOC from it,
			// not from a parameter.
			this._putawayDto = putawayDto;
			try {
				//检查库位
				this.CheckLoc();
				//获取明细
				this.GetVasDetail();
				//明细检验
				this.CheckDetails();
				//获取单据
				this.GetVasOrder();
				this.FilterVasOrder();
				// Keeps only the details whose order survived FilterVasOrder, so CheckDetails runs
				// a second time on the narrowed set.
				var ids = this._orders.Select(p => p.VAS_ORDER_ID).ToList();
				this._vasDetails = this._vasDetails.Where(p => ids.Contains(p.VAS_ORDER_ID)).ToList();
				//明细检验
				this.CheckDetails();
				//检查上架数量
				this.CheckPutawayQty();
				//构建需要的数据
				this.BuildPutawayDetails();
				// Nothing to put away, for example when every line is already fully put away, ends
				// as EXEC_RESULT "N" with this message through the outer catch.
				if (!this._processPutawayDetails.Any())
					throw new BusinessException(C.R("无需要处理的数据"));
				//开启事务
				using (var dbTran = this._unitOfWork.DataContext.Database.BeginTransaction()) {
					try {
						// Only orders that got at least one new put-away line are processed, and
						// their lines are grouped per order.
						var processIds = this._processPutawayDetails.Select(p => p.VAS_ORDER_ID).Distinct().ToList();
						foreach (var order in this._orders.Where(p => processIds.Contains(p.VAS_ORDER_ID)).ToList()) {
							var details = this._processPutawayDetails.Where(p => p.VAS_ORDER_ID == order.VAS_ORDER_ID).ToList();
							// UpdateOrderStatus below takes no order argument, so Init must run
							// for each order before that order's status update.
							this.Init(order);
							//插入上架任务
							this._unitOfWork.DataContext.vas_putaway_detail.AddRange(details);
							// PutawayDetails keeps growing across all orders in the batch, while
							// details holds only the current order's lines.
							this.PutawayDetails.AddRange(details);
							//当前操作明细
							foreach (var ptdmodel in details) {
								#region 更新SBD状态
								//更新SBD状态
								this.UpdateDetailStatus(this._vasDetails.First(p => p.VAS_DETAIL_ID == ptdmodel.VAS_DETAIL_ID),
									ptdmodel.PUTAWAY_QTY.GetValueOrDefault());
								#endregion
								#region 库存操作
								//构建上架任务对象
								var model = WmsAutoMapper.Mapper.Map<vas_putaway_detail, putaway_task_detail>(ptdmodel);
								// The mapped task takes the finish line's lot and key lot as its
								// target lot, and OWNER_ID as the SKU owner.
								model.PUTAWAY_QTY = ptdmodel.PUTAWAY_QTY;
								model.TO_LOT = ptdmodel.LOT;
								model.TO_KEY_LOT = ptdmodel.KEY_LOT;
								model.SKU_OWNER_ID = ptdmodel.OWNER_ID;
								// The three inventory calls run in this order for each line:
								// stored procedure with "Y" as PutawayTask, a transaction record
								// with zero, then stored procedure with "N" as Putaway, each with
								// the line's quantity.
								this._invTransRecord.ExecuteSpInventory(this._unitOfWork, model, "putaway_task_detail", "Y",
									InvOperationType.PutawayTask, CommonMethod.GetDecValue(ptdmodel.PUTAWAY_QTY));
								this._invTransRecord.InsertPutawayInvTrans(this._unity, this._unitOfWork, model, decimal.Zero);
								this._invTransRecord.ExecuteSpInventory(this._unitOfWork, model, "putaway_task_detail", "N", InvOperationType.Putaway,
									CommonMethod.GetDecValue(ptdmodel.PUTAWAY_QTY));
								#endregion
							}
							#region 更新单据状态
							//更新单据状态
							this.UpdateOrderStatus(VasStatus.Putaway, true);
							#endregion
							#region 操作日志
							//记录日志
							this._operationLogProcessor.Log(new OperationInfo() {
								BussnessId = order.VAS_ORDER_ID,
								OperationModule = OperationModule.VAS,
								Operation = Operation.CreatePutawayTaskAndConfirm
							});
							#endregion
						}
						// The unit of work is committed before the database transaction, so a
						// failure in either still reaches the catch and the rollback.
						this._unitOfWork.Commit();
						dbTran.Commit();
						return new WebApiResult {
							EXEC_RESULT = "Y",
							ERROR_MSG = C.R("VAS_000090"),
						};
					} catch (Exception e) {
						// A failure during logging or rollback is only logged, so the original
						// error message is still the one rethrown.
						try {
							LogEx.LogInfo(C.R("BatchVasPutawayConfirm失败:" + JsonEx.JsonConvert.JsonSerializer(e)));
							this._unitOfWork.Reset();
							dbTran.Rollback();
						} catch (Exception e2) {
							LogExExt.LogFullException("BatchVasPutawayConfirm", e2);
						}
						// The rethrown message is caught by the outer catch and becomes ERROR_MSG
						// with EXEC_RESULT "N".
						throw new BusinessException(e.Message);
					}
				}
			} catch (Exception ex) {
				return new WebApiResult {
					EXEC_RESULT = "N",
					ERROR_MSG = ex.Message,
				};
			}
		}

		#region 过滤
		/// <summary>
		/// 过滤关闭
		/// </summary>
		private List<vas_finish_detail> FilterCloseOrder(List<vas_finish_detail> finishDetailList) {
			// A null or empty input is returned unchanged, without a query.
			if (finishDetailList == null || !finishDetailList.Any()) {
				return finishDetailList;
			}
			var orderIds = finishDetailList.Select(p => p.VAS_ORDER_ID).Distinct().ToList();
			// Example: lines for orders A, A and B where B is Closed give [B], so only the two A
			// lines are kept.
			var orderIdList = this._repo.GetQueryableByQuery<vas_order>(p => orderIds.Contains(p.VAS_ORDER_ID) && p.VAS_STATUS_SC == VasStatus.Closed).Select(p => p.VAS_ORDER_ID).ToList();
			if (orderIdList == null || !orderIdList.Any()) {
				return finishDetailList;
			}
			finishDetailList = finishDetailList.Where(p => !orderIdList.Contains(p.VAS_ORDER_ID)).ToList();
			return finishDetailList;
		}

		/// <summary>
		/// 校验一个LPN中多个单据
		/// </summary>
		private void CheckLpnInMutliOrder(List<vas_finish_detail> finishDetailList, string lpnId) {
			// A null or empty list passes without a check.
			if (finishDetailList == null || !finishDetailList.Any()) {
				return;
			}

			var orderIds = finishDetailList.Select(p => p.VAS_ORDER_ID).Distinct().ToList();
			// Example: lines for orders V1 and V2 under the same LPN raise the error, with the LPN
			// and "V1,V2" filled into the message.
			if (orderIds.Count() > 1) {
				throw new BusinessException(string.Format(C.R("BillingContractService_Check11"), lpnId, string.Join(",", orderIds)));
			}
		}

		#endregion
		#region 增值单修改接口
		/// <summary>
		/// 修改增值单
		/// </summary>
		public string UpdateVasOrder(VasOrderEditDTO vasOrderEditDTO) {
			// 查询增值单
			var order = this.GetVasOrderById(vasOrderEditDTO.VAS_ORDER_ID);
			// 修改保存
			base.Commit(() => {
				// 对象映射赋值
				WmsAutoMapper.Mapper.Map<VasOrderEditDTO, vas_order>(vasOrderEditDTO, order);
				// Runs after the mapping, so the values it fills are not overwritten by the DTO.
				this.AutoFillModelData(order);
				// 修改增值单
				_repo.Update(order);
				#region 操作日志
				// Logged inside the Commit callback, so the log entry is saved in the same commit
				// as the update.
				this._operationLogProcessor.Log(new OperationInfo() {
					BussnessId = vasOrderEditDTO.VAS_ORDER_ID,
					OperationModule = OperationModule.VAS,
					Operation = Operation.Edit
				});
				#endregion
			});
			// 返回具体数据
			return vasOrderEditDTO.VAS_ORDER_ID;
		}
		#endregion

		#region  自动获取批属性
		/// <summary>
		/// 手工新增增值单产品明细，自动获取默认批属性
		/// </summary>
		public Dictionary<string, string> GetLotAttrDefault(VasOrderDetailEditDTO vasDetailDTO) {
			// Any failure below, including both business exceptions, is logged at debug level and
			// the caller receives an empty or partly filled dictionary.
			var result = new Dictionary<string, string>();
			try {
				var vasOrder = this.GetVasOrderById(vasDetailDTO.VAS_ORDER_ID);
				// The order's SKU owner wins, and the DTO owner is used only when it is empty; the
				// error message still shows the DTO owner.
				string owner_id = string.IsNullOrEmpty(vasOrder.SKU_OWNER_ID) ? vasDetailDTO.OWNER_ID : vasOrder.SKU_OWNER_ID;
				var lotTempateDetail = this.GetLotTemplateDetail(owner_id, vasDetailDTO.SKU_ID);
				if (lotTempateDetail == null || lotTempateDetail.Count <= 0) {
					throw new BusinessException(string.Format(C.R("VAS_000328"), vasDetailDTO.OWNER_ID, vasDetailDTO.SKU_ID));
				}
				var lotTemList = lotTempateDetail.Where(p => p.LOT_ATTR_TYPE.IsIn("40", "50")).ToList(); //取出批属性类型等于增值的,40 增值，50 增值和业务
				var vasClassType = this._repo.GetByQuery<vas_class_type>(p => p.VAS_ORDER_ID == vasOrder.VAS_ORDER_ID);
				if (vasClassType == null || vasClassType.Count <= 0) {
					throw new BusinessException(C.R("VAS_000329"));
				}
				// A template field counts only when it names a property of vas_order_detail, and
				// each property is checked once, so no key is added twice.
				var props = typeof(vas_order_detail).GetProperties();
				foreach (var prop in props) {
					var lotTemp = lotTemList.FirstOrDefault(f => f.LOT_ATTR_FIELD == prop.Name);
					if (lotTemp != null) {
						// The template's LOT_ATTR_VALUE is matched against the group of the
						// order's class types, and the default is that group's FROM_LOT_ATTRIBUTE.
						var vasClass = vasClassType.FirstOrDefault(p => p.GROUP_ID == lotTemp.LOT_ATTR_VALUE);
						if (vasClass != null) {
							result.Add(lotTemp.LOT_ATTR_FIELD, vasClass.FROM_LOT_ATTRIBUTE);
						}
					}
				}

			} catch (Exception e) {
				LogEx.LogDebug(e.Message);
			}
			return result;
		}

		#endregion

		/// <summary>
		/// 构建上架明细: the requested PUTAWAY_QTY (all that is open when none is given) spread over
		/// the finish lines in turn, each taking up to what it still has to put away
		/// (VASED_QTY - PUTAWAY_QTY), as put-away lines of its stock to the target TO_LOC, laid
		/// out as the single put-away lays them out.
		/// </summary>
		private void BuildPutawayDetails() {
			this._processPutawayDetails = new List<vas_putaway_detail>();
			// With no requested quantity, rest is the total open quantity, so every open line is
			// used in full.
			decimal rest = this._putawayDto.PUTAWAY_QTY ?? this._vasDetails.Sum(n => CommonMethod.GetDecReduce(n.VASED_QTY, n.PUTAWAY_QTY));
			foreach (var finishDetail in this._vasDetails) {
				var open = CommonMethod.GetDecReduce(finishDetail.VASED_QTY, finishDetail.PUTAWAY_QTY);
				// Example: rest 10 with open quantities 4, 0 and 8 gives lines of 4 and 6, skips
				// the zero line, and leaves rest at 0.
				if (rest <= decimal.Zero) {
					break;
				}
				if (open <= decimal.Zero) {
					continue;
				}
				// If the request is larger than the total open quantity, the surplus is left in
				// rest and is not reported here.
				var qty = Math.Min(open, rest);
				rest -= qty;
				var putawayItem = new vas_putaway_detail() {
					WH_ID = finishDetail.WH_ID,
					VAS_PUTAWAY_GUID = Guid.NewGuid().ToString("N"),
					VAS_FINISH_GUID = finishDetail.VAS_FINISH_GUID,
					VAS_DETAIL_ID = finishDetail.VAS_DETAIL_ID,
					VAS_ORDER_ID = finishDetail.VAS_ORDER_ID,
					LINE_ID = finishDetail.LINE_ID,
					PT_STATUS_SC = PutawayStatus.Complete.ToString(),
					OWNER_ID = finishDetail.OWNER_ID,
					SKU_ID = finishDetail.SKU_ID,
					SKU_NAME = finishDetail.SKU_NAME,
					PUTAWAY_QTY = qty,
					LOC = finishDetail.TO_LOC,
					LPN_ID = finishDetail.TO_LPN_ID,
					CASE_ID = finishDetail.TO_CASE_ID,
					LOT = finishDetail.TO_LOT,
					KEY_LOT = finishDetail.TO_KEY_LOT,
					TO_LOC = this._putawayDto.TO_LOC,
					TO_LPN_ID = finishDetail.TO_LPN_ID,
					TO_CASE_ID = finishDetail.TO_CASE_ID,
					SKU_OWNER_ID = finishDetail.SKU_OWNER_ID,
				}.ConvertNULL();
				// Filled before the line is collected, so the later AddRange saves it with those
				// values.
				AutoFillModelData(putawayItem);
				this._processPutawayDetails.Add(putawayItem);
			}
		}
	}
}
