using Dapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Datainterface.CommonModel;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using static SCM.WMS7.Service.Common.ApplicationService.AppServiceCommon;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
	public partial class SolnoRenExpandService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IAppService
	{
		#region 南京联动
		public object GetNJReceiptData()
		{
			// Today is the half-open range [00:00, next 00:00) in server local time. It excludes
			// midnight of the next day and keeps the upper bound exact for datetime columns.
			DateTime nowDate = DateTime.Now.Date;
			DateTime nextDate = nowDate.AddDays(1);

			// These counts have no date filter; they cover all receipts in that status. Only the
			// counts with date bounds are limited to today.
			int waitReceiveCount = this.repo.GetQueryableByQuery<receipt>(q =>
				q.RECEIPT_STATUS_SC == ReceiptStatus.New).AsTracking().Count();

			int portalRecordCount = this.repo.GetQueryableByQuery<receipt>(q =>
				q.RECEIPT_STATUS_SC == ReceiptStatus.Arrival).AsTracking().Count();

			int todayPortalRecordCount = this.repo.GetQueryableByQuery<receipt>(q =>
				q.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived
				&& q.RECEIPT_DATE >= nowDate && q.RECEIPT_DATE < nextDate).AsTracking().Count();

			int waitAccoInstockCount = this.repo.GetQueryableByQuery<receipt>(q => new[]
				{
					ReceiptStatus.PartReceived,
					ReceiptStatus.Received,
					CommonStatus.Closed
				}.Contains(q.RECEIPT_STATUS_SC)
				&& new[] { PutawayStatus.New,PutawayStatus.Processing}.Contains(q.PT_STATUS_SC)
				&& q.RECEIPT_DATE >= nowDate && q.RECEIPT_DATE < nextDate).AsTracking().Count();

			int todayAccoInstockCount = this.repo.GetQueryableByQuery<receipt>(q =>
				new[] { ReceiptStatus.Received, CommonStatus.Closed }.Contains(q.RECEIPT_STATUS_SC)
				&& q.PT_STATUS_SC == PutawayStatus.Complete
				&& q.UPDATED_DATE >= nowDate && q.UPDATED_DATE < nextDate).AsTracking().Count();

			// 按人员组装数据
			var historyReceipt = this.repo.GetQueryableByQuery<receipt_detail_history>(
				q => q.RECEIPT_DATE >= nowDate && q.RECEIPT_DATE < nextDate)
				.AsTracking().ToList()
				.GroupBy(g => g.CREATED_BY)
				.Select(s => new { USER_ID = s.Key, LINE_COUNT = s.GroupBy(g => new { g.RECEIPT_ID, g.RECEIPT_LINE_ID }).Count() })
				.ToList();

			List<string> userIds = historyReceipt.Select(s => s.USER_ID).ToList();

			// Duplicate UserIDs from GetUsers are collapsed to the first name, so ToDictionary
			// cannot throw. Users not found fall back to showing their ID.
			Dictionary<string, string> userDataDic = CommonMethod.GetUsers(userIds).GroupBy(g => g.UserID).ToDictionary(k => k.Key, v => v.First().UserName);

			// NO is assigned while the list is enumerated. ToList runs that enumeration once,
			// numbering rows 1, 2, 3 in group order.
			int index = 1;
			return new
			{
				waitReceiveCount, portalRecordCount, todayPortalRecordCount,
				waitAccoInstockCount, todayAccoInstockCount, userAccounts = historyReceipt.Select(s => new {
					NO = index++, USER_NAME = userDataDic.ContainsKey(s.USER_ID) ? userDataDic[s.USER_ID] : s.USER_ID, s.LINE_COUNT })
					.ToList(), unity.Resolve<WHConfigQueryDTO>().WH_NAME
			};
		}

		public object GetNJShippingData()
		{
			DateTime nowDate = DateTime.Now.Date;
			DateTime nextDate = nowDate.AddDays(1);

			int waitGenPickCount = this.repo.GetQueryableByQuery<shipping_order>(q => 
				q.ORDER_STATUS_SC == OrderStatus.New && q.STOCKUP_STATUS_SC == OrderStockupStatus.New).AsTracking().Count();

			int portalRecordCount = this.repo.GetQueryableByQuery<shipping_order>(q =>
				q.ORDER_STATUS_SC == OrderStatus.New && q.STOCKUP_STATUS_SC == OrderStockupStatus.PartStockup).AsTracking().Count();

			int todayPortalRecordCount = this.repo.GetQueryableByQuery<shipping_order>(q =>
				q.ORDER_STATUS_SC == OrderStatus.New && q.STOCKUP_STATUS_SC == OrderStockupStatus.Stockup).AsTracking().Count();

			int waitPickCount = this.repo.GetQueryableByQuery<shipping_order>(q =>
				new[] { OrderStatus.PartPicked, OrderStatus.Picked }.Contains(q.ORDER_STATUS_SC)
				&& q.UPDATED_DATE >= nowDate && q.UPDATED_DATE < nextDate).AsTracking().Count();

			int todayPickCount = this.repo.GetQueryableByQuery<shipping_order>(q =>
				new[] { OrderStatus.PartShipped, OrderStatus.Shipped, CommonStatus.Closed }.Contains(q.ORDER_STATUS_SC)
				&& q.UPDATED_DATE >= nowDate && q.UPDATED_DATE < nextDate).AsTracking().Count();

			// Counts distinct SKUs per external order, only over detail lines whose stockup is New
			// or PartStockup. Grouping is done in memory.
			var orderSkuCounts = this.repo.GetQueryableByQuery<shipping_order_detail>(
				q => new int?[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup }
				.Contains(q.STOCKUP_STATUS_SC)).AsTracking().ToList()
				.GroupBy(g => g.EXTERNAL_ORDER_ID)
				.Select(s => new { EXTERNAL_ORDER_ID = s.Key, SKU_COUNT = s.Select(a => a.SKU_ID).Distinct().Count() })
				.ToList();

			int index = 1;

			return new
			{
				waitGenPickCount, portalRecordCount, todayPortalRecordCount,
				waitPickCount, todayPickCount, orderGenPickData = orderSkuCounts.Select(s => new {
					NO = index++, s.EXTERNAL_ORDER_ID, s.SKU_COUNT })
					.ToList(), unity.Resolve<WHConfigQueryDTO>().WH_NAME
			};
			#endregion
		}

		/// <summary>
		/// 【南京客户 配盘方法】获取备货明细
		/// </summary>
		/// <param name="orderId">出库单id</param>
		/// <returns></returns>
		public List<shipping_stockup_detail> SearchStockDetail(string orderId)
		{
			int[] uncompletedStatus = { OrderStockupStatus.New, OrderStockupStatus.PartStockup };

			var stockDetail = repo.GetByQuery<shipping_stockup_detail>(o => o.SHIPPING_ORDER_ID == orderId && uncompletedStatus.Contains(o.STOCKUP_STATUS_SC));

			return stockDetail;
		}

		/// <summary>
		/// 【南京客户 配盘方法】校验备货明细
		/// </summary>
		/// <param name="StockDetail">备货明细</param>
		/// <param name="orderId">出库单id</param>
		/// <exception cref="Exception"></exception>
		public void CheckStockDetail(List<shipping_stockup_detail> StockDetail, string orderId)
		{
			// A null or empty stockup list is treated the same way, and both stop the allocation
			// with the order ID in the message.
			if (StockDetail == null || !StockDetail.Any())
			{
				throw new Exception($"{orderId}未查找到需要备货的明细");
			}
		}

#if CANNOT_COMPILE // nothing in the tree calls it; the container-creating CreateShippingContainer(orderId, skuId, lpnNo, qty, containerId) it calls is not in the tree
		/// <summary>
		/// 【南京客户 配盘方法】配盘
		/// </summary>
		/// <param name="orderId">出库单ID</param>
		/// <param name="lpnNo">容器条码</param>
		/// <param name="qty">条码数量</param>
		/// <param name="skuid">sku</param>
		/// <param name="shippingContainerId">出库容器ID</param>
		/// <returns></returns>
		public string PeiPanConfirm(string orderId, string lpnNo, Decimal qty, string skuid, string shippingContainerId)
		{
			// 获取锁
			var l = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PeiPanConfirm", lpnNo);
			// The lock is keyed by LPN, so concurrent confirmations on the same container run one
			// at a time. The finally block always releases it, even when the lock or the create
			// step throws.
			try
			{
				l.SetWhId(CommonMethod.GetWhGid(unity));
				l.Lock();

				// Blocks intermediate commits made inside the create step, so the container and
				// its allocations are saved together by the single Commit below, while the lock is
				// held.
				UnitOfWorkWrap.ProhibitCommit();
				// 如果是自动创建的 容器id 就直接接受了
				if (string.IsNullOrEmpty(shippingContainerId))
				{
					// With no ID supplied, this reuses an open (PartPick) container with the same
					// LPN. If none is found, the ID stays null and CreateShippingContainer
					// receives null.
					var shippingContainer = this.repo.GetQueryableByQuery<shipping_container>(x => x.LPN_NO == lpnNo && x.STATUS == ShippingContainerStatus.PartPick).FirstOrDefault();
					shippingContainerId = shippingContainer?.SHIPPING_CONTAINER_ID;
				}

				// 创建容器
				var container = CreateShippingContainer(orderId, skuid, lpnNo, qty, shippingContainerId);
				AppServiceCommon.Commit(this);

				return container.SHIPPING_CONTAINER_ID;
			}
			finally
			{
				l?.Dispose();
			}
		}
#endif

		/// <summary>
		/// 【南京客户 配盘方法】根据配盘数量生成待配盘明细
		/// </summary>
		/// <param name="details"></param>
		/// <param name="qty"></param>
		/// <returns></returns>
		public Dictionary<string, decimal> GeneratePickDetails(List<shipping_pick_detail> details, ref decimal qty)
		{
			Dictionary<string, decimal> pickDetails = new Dictionary<string, decimal>();
			// Fills pick lines in list order until qty is used up, so the caller's ordering of
			// details decides which lines are allocated first. On return, qty holds whatever could
			// not be placed; it is 0 when everything fit. Two details with the same PICK_ID make
			// Add throw.
			foreach (var detail in details)
			{
				if (qty == 0)
				{
					break;
				}
				// Available quantity for one pick line is PICKED_QTY + SHIPPED_QTY - SOWING_QTY.
				// With picked 10, shipped 0 and sowing 4, 6 can still be allocated.
				var pickCanQTY = CommonMethod.GetDecReduce(CommonMethod.GetDecPlus(detail.PICKED_QTY, detail.SHIPPED_QTY), detail.SOWING_QTY);
				// A line that can cover the whole remainder takes it and ends the loop. Otherwise
				// the line is drained and the rest carries over. Example: qty 8 over lines with 5
				// and 6 gives 5 and 3.
				if (pickCanQTY >= qty)
				{
					pickDetails.Add(detail.PICK_ID, qty);
					qty = 0;
					break;
				}
				else
				{
					pickDetails.Add(detail.PICK_ID, pickCanQTY);
					qty -= pickCanQTY;
					continue;
				}
			}
			return pickDetails;
		}

		/// <summary>
		/// 【南京客户 配盘方法】校验拣货明细
		/// </summary>
		/// <param name="pickdetails"></param>
		/// <param name="orderid"></param>
		/// <exception cref="Exception"></exception>
		public void CheckPickDetailList(List<shipping_pick_detail> pickdetails, string orderid)
		{
			if (pickdetails == null || !pickdetails.Any())
			{
				throw new Exception($"{orderid}未查找到符合条件的拣货明细");
			}
		}

		/// <summary>
		/// 【南京客户 配盘方法】校验是否可配盘
		/// </summary>
		/// <param name="pickdetails">拣货明细</param>
		/// <param name="qty">配置数量</param>
		/// <exception cref="Exception"></exception>
		public void CheckSowingqty(List<shipping_pick_detail> pickdetails, decimal qty)
		{
			// Uses the same availability formula as GeneratePickDetails. This check should pass
			// before allocating, so that qty is fully placed. An empty list sums to 0 and fails
			// for any positive qty, but FirstOrDefault would then be null in the message.
			var canSowqty = pickdetails.Sum(x => x.PICKED_QTY + x.SHIPPED_QTY - x.SOWING_QTY);
			if (canSowqty < qty)
			{
				throw new Exception($"出库单{pickdetails.FirstOrDefault().SHIPPING_ORDER_ID}物料{pickdetails.FirstOrDefault().SKU_ID}待配盘数量大于未配盘数量");
			}
		}


		public void CheckOrderInfo(v_shipping_list order)
		{
			if (string.IsNullOrEmpty(order.CUSTOMER_ID))
			{
				throw new Exception($"出库单{order.SHIPPING_ORDER_ID}客户为空,请检查！！！");
			}
		}

		public void CheckOrderInfo(string locconverge, location_converge location)
		{
			if (location == null)
			{
				throw new Exception($"发道口{locconverge}对应的集货位未在系统中,请检查！！！");
			}
			// Only "Y" counts as active. Any other value, including null or lowercase, is
			// rejected.
			if (location.IS_ACTIVE != "Y")
			{
				throw new Exception($"发道口{locconverge}对应的集货位状态不是正常启用状态,请检查！！！");
			}
		}
		/// <summary>
		/// 生成出库容器数据
		/// </summary>
		/// <param name="customer">容器里面所有明细的客户</param>
		/// <param name="lpn">容器号</param>
		/// <param name="containerType">容器类型</param>
		/// <returns></returns>
		private ShippingContainerEditDTO BuildShippingContainer(customer customer, string lpn, string containerType = "LPN")
		{
			return new ShippingContainerEditDTO()
			{
				LPN_NO = lpn,
				SHIPPING_CONTAINER_TYPE = containerType,
				CONTAINER_CREATION_MODE = ShippingContainerCreateMode.RFPick,
				CUSTOMER_ID = customer?.CUSTOMER_ID,
				CUSTOMER_NAME = customer?.CUSTOMER_NAME,
				STATUS = ShippingContainerStatus.PartPick
			};
		}

		/// <summary>
		/// 容器发运
		/// </summary>
		/// <param name="shippingOrderId">出库单ID</param>
		/// <param name="ShippingContainerId">容器ID</param>
		private void Shipping(string shippingOrderId, string ShippingContainerId)
		{
			var shippingService = unity.Resolve<ShippingContainerService>();

			var scProcessor = unity.Resolve<ShippingProcessor>();


			var order = repo.GetByID<shipping_order>(shippingOrderId);

			var contain = repo.GetByID<shipping_container>(ShippingContainerId);

			var containerDetails = repo.GetByQuery<shipping_container_detail>(x => x.SHIPPING_CONTAINER_ID == ShippingContainerId && x.SHIPPING_ORDER_ID == shippingOrderId);


			// The container is first set without a status for the review step. It is then set
			// again as Shipped before Shipped() runs, so this order matters. Turning off
			// IsCheckStatus lets a PartPick container be shipped.
			shippingService.SetData(ShippingContainerId, order: contain);
			shippingService.IsCheckStatus = false;

			shippingService.AllPcReview("N", "N", "N");

			shippingService.SetData(ShippingContainerId, status: ShippingContainerStatus.Shipped, order: contain);

			shippingService.Shipped();

			var pickIds = containerDetails.Select(s => s.PICK_ID).Distinct().ToList();

			// Pick lines with ORDER_STATUS_SC 60 are left out, so they take no part in the detail
			// update below.
			var pickdetails = repo.GetByQuery<shipping_pick_detail>(x => pickIds.Contains(x.PICK_ID) && x.ORDER_STATUS_SC != 60);

			// This is evaluated lazily, but pickdetails is already materialized, so the query gets
			// a fixed set of line IDs.
			var lineIds = pickdetails.Select(x => x.ORDER_LINE_ID);

			var orderDetails = repo.GetByQuery<shipping_order_detail>(x => x.SHIPPING_ORDER_ID == shippingOrderId && lineIds.Contains(x.LINE_ID));



			foreach (var detail in orderDetails)
			{
				Dictionary<shipping_pick_detail, decimal> pickDetails = new Dictionary<shipping_pick_detail, decimal>();
				// 获取出库订单明细下的拣货明细,并将每个明细的出货数量变成明细下容器的配盘数量的和(因为客户订单不一定是全波次容器)
				var currentPickDetails = pickdetails.Where(a => a.ORDER_LINE_ID == detail.LINE_ID).ToList();
				if (currentPickDetails.Any())
				{
					foreach (var d in currentPickDetails)
					{
						var containQty = containerDetails.Where(x => x.PICK_ID == d.PICK_ID).Sum(x => x.SCONTAINER_QTY);
						// A pick line with no quantity in this container stops the whole shipment,
						// rather than being skipped.
						if (containQty <= 0)
						{
							throw new BusinessException("待配盘量为0".R());
						}

						// The null case is already rejected above, because a null sum fails the <=
						// 0 test only when it is not null. So a null containQty would have reached
						// here as 0.
						pickDetails.Add(d, containQty ?? 0);
					}
				}
				else
				{
					continue;
				}
				scProcessor.SetProcessData(detail, true, true, order);
				scProcessor.SetPickDetails(pickDetails);
				scProcessor.Exceute(currentPickDetails);
			}
		}
	}
}
