/*
 * Validates SSCC-linked shipping order details, releases pre-allocated replenishment tasks,
 * cancels picking on shipping containers, restores stockup detail statuses and picks a default
 * location converge for each order. The public methods report through SyncResult lists with IS_OK
 * set to Y or N. When a check rejects the whole request, they return a single N entry before
 * anything is updated. Otherwise they queue every change with _repo.Update and save them together
 * with one _unitOfWork.Commit at the end. The private checks throw BusinessException instead of
 * returning results.
 */
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.WebApi;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Param;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;
using Quantum.Framework.Core.Utility;
using SCM.WMS7.Service.Extensions;
using System.Linq.Expressions;
using SCM.WMS7.DTO.DTO;
using SCM.WMS7.DTO.Other.Datax;
using SCM.WMS7.Service.Common.DapperEx;

namespace SCM.WMS7.Service.CustomsDeclaration
{
	public partial class TBraritoService : BaseService, ITBraritoService
	{
		//检测SSCC对应出库明细存在非部分分配、非分配的情况 或者 SSCC对应容器不存在 || 容器对应出库明细不存在部分分配、分配
		private void CheckSSCCDetailsVaild(List<shipping_order_detail> orderDetails, List<string> SSCC)
		{
			// Only partly allocated or allocated details count as valid; any other status is
			// ignored when looking for a valid one.
			int[] validOrderStatus = new int[] { OrderStatus.PartAllocated, OrderStatus.Allocated };

			//遍历订单中所有明细状态是分配的
			if (SSCC.Count == 1)
			{
				// With a single SSCC the whole list is checked as one group and fails only if no
				// detail at all has a valid status; the message uses the CASE_ID of the first
				// detail.
				if (!orderDetails.Any(n => validOrderStatus.Contains(n.ORDER_STATUS_SC)))
				{
					var orderIds = orderDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
					throw new BusinessException(string.Format(C.R("{0}[{1}]SSCC[{2}]出库明细不存在部分分配、分配"), C.R("SHIPPING_ORDER_ID"), orderIds.Plain(), orderDetails.First().CASE_ID));
				}
			}
			else
			{
				// With several SSCCs the details are grouped by CASE_ID so each SSCC must have at
				// least one valid detail; the first failing group throws and stops the check.
				var orderDetailGroupBySSCC = orderDetails.GroupBy(n => n.CASE_ID);

				foreach (var item in orderDetailGroupBySSCC)
				{
					string SSCCKey = item.Key;
					if (!item.Any(n => validOrderStatus.Contains(n.ORDER_STATUS_SC)))
					{
						var orderIds = item.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
						throw new BusinessException(string.Format(C.R("{0}[{1}]SSCC[{2}]出库明细存在非部分分配、非分配"), C.R("SHIPPING_ORDER_ID"), orderIds.Plain(), SSCCKey));
					}
				}
			}
		}

		/// <summary>
		/// 检验推送的SSCC所对应的订单物料，与实际上的物料是否存在差异。
		/// </summary>
		/// <param name="SSCC">单个/批量SSCC</param>
		/// <param name="orderDetails">SSCC对应容器详细</param>
		/// <param name="receiptDetailHistory">SSCC对应接收详细信息</param>
		private void CheckSSCCMatch(string SSCC, List<shipping_order_detail> orderDetails, List<receipt_detail_history> receiptDetailHistory)
		{
			//1、获取orderDetails表中SKU_ID
			string[] orderSKUID = orderDetails.Select(n => n.SKU_ID).Distinct().ToArray();

			//2、获取receiptDetailHistory表中SKU_ID
			//取接收数据中有、订单明细中没有的物料
			string[] receiptSKUID = receiptDetailHistory.Select(n => n.SKU_ID).Distinct().ToArray().Except(orderSKUID).ToArray();

			// Any SKU received under the SSCC but absent from its order details fails the check.
			// For example, order SKUs A,B and received SKUs A,C report C.
			if (receiptSKUID.Length != 0)
			{
				throw new BusinessException(string.Format(C.R("SSCC[{0}]对应出库订单没有{1}[{2}]"), SSCC, C.R("SKU_ID"), receiptSKUID.Plain()));
			}
		}

		/// <summary>
		/// 	发放预分配任务
		/// </summary>
		/// <param name="replenishmentIdList">入参 - 补货任务号集</param>
		public List<SyncResult> GrantPreAllocateTasks(List<string> replenishmentIdList)
		{
			//返回结果
			List<SyncResult> result = new List<SyncResult>();

			// Requested ids that match no replenishment produce no result entry.
			var replenishmentList = _repo.GetByQuery<replenishment>(p => replenishmentIdList.Contains(p.REPLENISHMENT_ID));
			if (replenishmentList == null || !replenishmentList.Any())
			{
				// One N entry carries every requested id joined with commas.
				result.Add(new SyncResult
				{
					IS_OK = "N",
					DATA_ID = string.Join(",", replenishmentIdList),
					ERROR_MSG = C.R("未查询到符合条件的数据")
				});
				return result;
			}

			//发放预分配任务
			foreach (var item in replenishmentList)
			{
				// Statuses are stored as the enum name text, so the comparison is against ToString
				// of the enum value.
				if (item.REPLENISHMENT_STATUS_SC != ReplenishmentStatus.NewAllocated.ToString())
				{
					result.Add(new SyncResult
					{
						IS_OK = "N",
						DATA_ID = item.REPLENISHMENT_ID,
						ERROR_MSG = C.R("补货任务状态非预分配状态")
					});
					// A task in the wrong state is reported as N but does not stop the others from
					// being released.
					continue;
				}

				//发放预分配任务
				item.REPLENISHMENT_STATUS_SC = ReplenishmentStatus.New.ToString();
				AutoFillModelData(item);
				_repo.Update(item);
				result.Add(new SyncResult
				{
					IS_OK = "Y",
					DATA_ID = item.REPLENISHMENT_ID,
					ERROR_MSG = C.R("成功")
				});
			}
			// All released tasks are saved in one commit after the loop.
			_unitOfWork.Commit(true);
			return result;
		}
		/// <summary>
		/// 取消容器拣货
		/// </summary>
		/// <param name="shippingContainerIds"></param>
		public List<SyncResult> ContainerCancelPick(List<string> shippingContainerIds)
		{
			//返回结果
			List<SyncResult> result = new List<SyncResult>();

			// If any requested container is in a status other than Picked or PartPicked, the whole
			// batch is rejected and nothing is changed. Ids that match no container are not
			// reported.
			var pickedShippingContainer = _repo.GetByQuery<shipping_container>(c => c.STATUS != (int)ContainerStatus.Picked && c.STATUS != (int)ContainerStatus.PartPicked && shippingContainerIds.Contains(c.SHIPPING_CONTAINER_ID));
			if (pickedShippingContainer != null && pickedShippingContainer.Count > 0)
			{
				result.Add(new SyncResult
				{
					IS_OK = "N",
					DATA_ID = string.Join(",", pickedShippingContainer.Select(c => c.SHIPPING_CONTAINER_ID)),
					ERROR_MSG = C.R("存在非拣货或者非部分拣货状态的容器")
				});
				return result;
			}

			// Once the rejection check passes, only the picked or partly picked containers are
			// loaded for cancelling.
			var shippingContainerList = _repo.GetByQuery<shipping_container>(c => c.STATUS.HasValue && (c.STATUS.Value == (int)ContainerStatus.Picked || c.STATUS.Value == (int)ContainerStatus.PartPicked) && shippingContainerIds.Contains(c.SHIPPING_CONTAINER_ID));
			// Status rows store the container id in ORDER_ID. Only rows that have a start date are
			// loaded, because only those need their execution times cleared.
			var containerStatus = _repo.GetByQuery<shipping_container_status>(c => (c.STATUS == (int)ContainerStatus.Picked || c.STATUS == (int)ContainerStatus.PartPicked) && shippingContainerIds.Contains(c.ORDER_ID) && c.EXECUTE_B_DATE.HasValue);
			var currentWorkContext = _unity;

			foreach (shipping_container item in shippingContainerList)
			{
				//修改容器状态-已整托
				item.STATUS = (int)ContainerStatus.PackagedMergedPallet;
				// Takes this container's status rows in SEQ_NO order.
				List<shipping_container_status> CS = containerStatus.Where(c => c.ORDER_ID == item.SHIPPING_CONTAINER_ID).OrderBy(c => c.SEQ_NO).ToList();

				if (CS.Count > 0)
				{
					CS.ForEach(cs =>
					{
						// Clearing both times marks the status step as not executed.
						cs.EXECUTE_B_DATE = null;
						cs.EXECUTE_E_DATE = null;
						CommonMethod.AutoFillModelData(cs, _unity);
						_repo.Update(cs);
					});
				}
				AutoFillModelData(item);
				_repo.Update(item);
				result.Add(new SyncResult
				{
					IS_OK = "Y",
					DATA_ID = item.SHIPPING_CONTAINER_ID,
					ERROR_MSG = C.R("取消容器拣货成功")
				});
				// Records a cancel-pick operation entry for each container, using the work context
				// captured before the loop.
				_outboundCommonMethod.ShippingOrderOperation(item.SHIPPING_CONTAINER_ID, C.R("成功"), C.R("出库容器"), C.R("取消拣货"), currentWorkContext, _unitOfWork, null, null, "SHIPPING_CONTAINER");
			}
			_unitOfWork.Commit(true);
			return result;
		}
		/// <summary>
		/// 恢复拣货明细状态
		/// </summary>
		/// <param name="dtoList"></param>
		public List<SyncResult> RecoverStockupDetailStatus(List<ShippingStockupDetailQueryDTO> dtoList)
		{
			//返回结果
			List<SyncResult> result = new List<SyncResult>();
			// Groups the requested line ids by order, e.g. O1/1, O1/2, O2/5 gives O1:[1,2] and
			// O2:[5]. The ids are kept as strings and parsed back to decimal further down.
			var key = dtoList.GroupBy(s => s.SHIPPING_ORDER_ID).ToDictionary(s => s.Key, s => s.Select(i => i.LINE_ID.ToString()).ToList());

			var orderIds = dtoList.Select(c => c.SHIPPING_ORDER_ID).ToList();
			//检验：订单状态
			var orderStatus = _repo.GetByQuery<shipping_order>(c => orderIds.Contains(c.SHIPPING_ORDER_ID) && (c.ORDER_STATUS_SC == (int)OrderStatus.FinishLoading || c.ORDER_STATUS_SC == (int)OrderStatus.Received || c.ORDER_STATUS_SC == (int)OrderStatus.Closed));
			if (orderStatus.Count > 0)
			{
				result.Add(new SyncResult
				{
					IS_OK = "N",
					ERROR_MSG = C.R(orderStatus[0].SHIPPING_ORDER_ID + "出库单不可恢复状态")
				});
				return result;
			}

			var detailIds = dtoList.Select(c => c.LINE_ID).ToList();
			//检验：拣货状态
			var pickStatus = _repo.GetByQuery<shipping_stockup_detail>(c => orderIds.Contains(c.SHIPPING_ORDER_ID) && detailIds.Contains(c.LINE_ID) && c.STOCKUP_STATUS_SC == (int)ShippingStockupStatus.TaskFinished);
			if (pickStatus.Count > 0)
			{
				result.Add(new SyncResult
				{
					IS_OK = "N",
					ERROR_MSG = C.R("出库单 " + pickStatus[0].SHIPPING_ORDER_ID + " 行号 " + pickStatus[0].ORDER_LINE_ID + " 不可恢复状态")
				});
				return result;
			}

			foreach (KeyValuePair<string, List<string>> dictitem in key)
			{
				var shippingOrderId = dictitem.Key;
				_repo.GetByID<shipping_order>(shippingOrderId);

				var listKey = dictitem.Value.Select(s => decimal.Parse(s)).ToList();
				var shippingStockupDetails = _repo.GetByQuery<shipping_stockup_detail>(c => c.SHIPPING_ORDER_ID == shippingOrderId && listKey.Contains(c.LINE_ID));
				foreach (shipping_stockup_detail detail in shippingStockupDetails)
				{
					// Fully picked lines (picked quantity at or above the stockup quantity) keep
					// their status and add no result entry.
					if (!(detail.PICKED_QTY >= detail.STOCKUP_QTY))
					{
						// For example, with a stockup quantity of 10, a picked quantity of 0
						// becomes NotHandled and 4 becomes PartProcessed.
						if (detail.PICKED_QTY == 0)
							detail.STOCKUP_STATUS_SC = (int)ShippingStockupStatus.NotHandled;
						if ((detail.PICKED_QTY < detail.STOCKUP_QTY) && (detail.PICKED_QTY > 0))
							detail.STOCKUP_STATUS_SC = (int)ShippingStockupStatus.PartProcessed;
						AutoFillModelData(detail);
						_repo.Update(detail);
						result.Add(new SyncResult
						{
							IS_OK = "Y",
							DATA_ID = detail.SHIPPING_ORDER_ID,
							DATA_LINE_ID = detail.LINE_ID + "",
							ERROR_MSG = C.R("状态恢复成功")
						});
					}
				}

			}
			// All restored lines are saved together in one commit.
			_unitOfWork.Commit(true);
			// When no line needed restoring, a single Y entry with an empty DATA_ID reports that
			// nothing was updated.
			if (result.Count == 0)
			{
				result.Add(new SyncResult
				{
					IS_OK = "Y",
					DATA_ID = "",
					ERROR_MSG = C.R("未更新数据")
				});
			}
			return result;
		}


		/// <summary>
		/// 获取订单集合库格集合系统保存的库格编号
		/// </summary>
		/// <param name="orderIds"></param>
		/// <returns></returns>
		private Dictionary<string, string> GetOrderDefaultLocConverge(List<string> orderIds)
		{
			// Maps each order id to a converge code; the value is an empty string when no converge
			// fits the order.
			Dictionary<string, string> result = new Dictionary<string, string>();

			var orderList = _repo.GetByIDs<v_shipping_list>(x => x.SHIPPING_ORDER_ID, orderIds);
			// Candidates are limited to customer-mode converges that are free and active.
			var locConvergeList = _repo.GetByQuery<location_converge>(x => x.LOC_CONVERGE_Mode == LocConvergeStyle.Customer && x.LOC_CONVERGE_STATUS == LocConvergeStatus.Free && x.IS_ACTIVE == "Y");
			var locConvergeStrs = locConvergeList.Select(x => x.LOC_CONVERGE).ToList();
			var locConvergeOrderFilterList = _repo.GetByIDs<location_converge_order_filter>(x => x.LOC_CONVERGE, locConvergeStrs);

			//逐一单据进行判断
			foreach (var order in orderList)
			{
				string resultStr = string.Empty;
				// Converges with a blank CUSTOMER_ID serve any customer. Ordering by CARGO_ORDER
				// and then by code decides which converge is picked when several fit.
				var locConvergeLimit = locConvergeList.Where(x => string.IsNullOrWhiteSpace(x.CUSTOMER_ID) || x.CUSTOMER_ID == order.CUSTOMER_ID).OrderBy(x => x.CARGO_ORDER).ThenBy(x => x.LOC_CONVERGE);

				//逐一轮库格
				foreach (var locConverge in locConvergeLimit)
				{
					var locConvergeOrderFilter = locConvergeOrderFilterList.Where(x => x.LOC_CONVERGE == locConverge.LOC_CONVERGE).ToList();

					//进行每种情况判断
					if (locConvergeOrderFilter.Any())
					{
						// A converge that has filters must pass RuleFilter for this single order;
						// a converge without filters accepts any order.
						if (!RuleFilter(locConvergeOrderFilter, new List<v_shipping_list>() { order }))
						{
							continue;
						}
					}
					//满足默认库格
					resultStr = locConverge.LOC_CONVERGE;
					// The first converge in the sort order that fits is chosen, and the rest are
					// not checked.
					break;
				}

				result.Add(order.SHIPPING_ORDER_ID, resultStr);
			}

			return result;
		}
	}
}
