/*
 * Confirms picks for wave pick task details without committing, and checks who orders were
 * distributed to. ZeroPickNoCommit spends the instance's remaining _pickQty across
 * CanPickTaskDetails one order at a time. Where the quantity runs out, it splits the task. Each
 * order's pick rows then go through an allocation processor and then a pick processor. Split-off
 * tasks are inserted and appended to the shared task lists, and the resulting shipping picks are
 * attached to a carton container. CheckDistributeUser rejects orders already distributed to
 * someone other than the logged-in user.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.LocalCommon;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.CommonService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.EntityCreate;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Generator;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
	public partial class GarbetroService : BaseService, IGarbetroService, IAppService
	{
		private void ZeroPickNoCommit()
		{
			// Tasks are grouped per shipping order because the processors below run once per order
			// key.
			Dictionary<string, List<wave_pick_task_detail>> groupPickTask = (from g in this.CanPickTaskDetails
			group g by g.SHIPPING_ORDER_ID).ToDictionary((IGrouping<string, wave_pick_task_detail> k) => k.Key, (IGrouping<string, wave_pick_task_detail> v) => v.ToList<wave_pick_task_detail>());
			CacheShippingOrderRelatedData cacheShippingOrderRelatedData = this._unity.Resolve<CacheShippingOrderRelatedData>();
			List<shipping_order_detail> shippingOrderDetails = new List<shipping_order_detail>();
			List<decimal?> lineIds = this.CanPickTaskDetails.Select((wave_pick_task_detail p) => p.ORDER_LINE_ID).Distinct<decimal?>().ToList<decimal?>();
			int[] invalidStatus = new int[]
			{
				CommonStatus.Cancelled,
				CommonStatus.Closed
			};
			// Only details on the tasks' lines are loaded, and only if they still have open
			// quantity (ORDER_QTY above allocated plus picked plus shipped) and are neither
			// cancelled nor closed; the other collections are passed empty.
			cacheShippingOrderRelatedData.Fill(groupPickTask.Keys.ToList<string>(), new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), shippingOrderDetails, new List<shipping_trade_partner>(), new List<shipping_transport>(), new List<shipping_udf>(), null, null, null, null, (shipping_order_detail n) => lineIds.Contains(new decimal?(n.LINE_ID)) && n.ORDER_QTY > n.ALLOCATED_QTY + n.PICKED_QTY + n.SHIPPED_QTY && !invalidStatus.Contains(n.ORDER_STATUS_SC), null, null, null, null, null, null);
			if (!shippingOrderDetails.Any<shipping_order_detail>())
			{
				throw new BusinessException("没有需要处理的订单");
			}
			string[] skus = (from n in shippingOrderDetails
			select n.SKU_ID).Distinct<string>().ToArray<string>();
			// The owner comes from the first detail only, with SKU_OWNER_ID preferred, and all
			// SKUs are cached under that one owner.
			string text = shippingOrderDetails.First<shipping_order_detail>().SKU_OWNER_ID ?? shippingOrderDetails.First<shipping_order_detail>().OWNER_ID;
			if (!string.IsNullOrEmpty(text))
			{
				this._unity.Resolve<CacheOwnerInfo>().CacheOutboundSkuInfos(text, skus);
			}
			ShippingOrderOptions options = this.InitOptions();
			options.IsExecuteDetailTimestamp = false;
			options.ProhibitUpdateOrder = false;
			AllocationProcessor allocationProcesser = this._unity.Resolve<AllocationProcessor>();
			PickProcessor pickProcesser = this._unity.Resolve<PickProcessor>();
			// Both processors skip the Pick option step, and the pick processor also ignores
			// status.
			allocationProcesser.SkipStep = new int?(OrderOptionStep.Pick);
			pickProcesser.SkipStep = new int?(OrderOptionStep.Pick);
			pickProcesser.SetIsProcessIgnoreStatus(true);
			// IsNotReloadDetail leans on the details already loaded into the cache above.
			this.InitProcess(allocationProcesser, new ShippingOrderAllocationOptions
			{
				IsNotReloadDetail = true,
				IsRecordAlreadyAllocateInvs = true
			});
			this.InitProcess(pickProcesser, options);
			// Commit is prohibited before any processor runs, so the changes below stay pending in
			// the unit of work.
			this.UnitOfWorkWrap.ProhibitCommit();
			List<wave_pick_task_detail> newPicks = new List<wave_pick_task_detail>();
			List<shipping_pick_detail> shippingPicks = new List<shipping_pick_detail>();
			foreach (KeyValuePair<string, List<wave_pick_task_detail>> orderitem in groupPickTask)
			{
				// The cache gets a filter limited to this order's task lines before its pick rows
				// are built.
				cacheShippingOrderRelatedData.Register(orderitem.Key, (shipping_order_detail n) => orderitem.Value.Select((wave_pick_task_detail p) => p.ORDER_LINE_ID).Distinct<decimal?>().ToList<decimal?>().Contains(new decimal?(n.LINE_ID)));
				List<ShippingPickDetailQueryDTO> pickAllocDetails = new List<ShippingPickDetailQueryDTO>();
				foreach (var item in from g in orderitem.Value
				group g by new
				{
					g.SHIPPING_ORDER_ID,
					g.ORDER_LINE_ID
				})
				{
					foreach (wave_pick_task_detail taskItem in item)
					{
						// clonePickQty starts as the task's full picked quantity and ends as the
						// quantity actually picked from this task.
						decimal clonePickQty = taskItem.PICKED_QTY.GetValueOrDefault();
						// Example: with _pickQty 5 and tasks of 3 and 4, the first task is taken
						// whole, leaving 2. The second task is split: the clone keeps 2, the task
						// is cut to 2, and _pickQty becomes 0.
						if (this._pickQty >= clonePickQty)
						{
							this._pickQty = CommonMethod.GetDecReduce(new decimal?[]
							{
								new decimal?(this._pickQty),
								new decimal?(clonePickQty)
							});
						}
						else
						{
							// The clone carries the unpicked remainder under a new GUID and is
							// inserted only after the loop.
							wave_pick_task_detail cloneTaskDetail = new wave_pick_task_detail();
							cloneTaskDetail.Extend(taskItem, "", false, null, Array.Empty<string>());
							cloneTaskDetail.PICKED_QTY = new decimal?(CommonMethod.GetDecReduce(new decimal?[]
							{
								new decimal?(clonePickQty),
								new decimal?(this._pickQty)
							}));
							cloneTaskDetail.GUID = CommonMethod.GenerateGUID();
							newPicks.Add(cloneTaskDetail);
							taskItem.PICKED_QTY = new decimal?(this._pickQty);
							clonePickQty = this._pickQty;
							this._pickQty = 0m;
						}
						inv_lot_loc_lpn_case pickLoc = this.ReturnInv2(taskItem);
						taskItem.PICK_ID = this._nextNumberGenService.GenNextNumStr("SHIPPING_PICK_DETAIL", this._whModel);
						taskItem.PICK_STATUS = new decimal?((decimal)OrderStatus.Picked);
						shippingOrderDetails = cacheShippingOrderRelatedData.GetDetails();
						// Can be null when the cache returns nothing for this order and line.
						shipping_order_detail orderDetail = (shippingOrderDetails != null) ? shippingOrderDetails.FirstOrDefault((shipping_order_detail p) => p.SHIPPING_ORDER_ID == item.Key.SHIPPING_ORDER_ID && p.LINE_ID == item.Key.ORDER_LINE_ID) : null;
						ShippingPickDetailQueryDTO pickAllocDetail = this.OrgPickDto(taskItem, clonePickQty, pickLoc, orderDetail);
						pickAllocDetails.Add(pickAllocDetail);
						// Breaking at the task, line and order levels leaves every later task
						// untouched once _pickQty is used up.
						if (this._pickQty == 0m)
						{
							break;
						}
					}
					if (this._pickQty == 0m)
					{
						break;
					}
				}
				// Allocation output feeds the pick processor, so allocation must run first for
				// each order.
				allocationProcesser.SetProcessData(pickAllocDetails);
				allocationProcesser.Exceute(orderitem.Key);
				pickProcesser.SetProcessData(allocationProcesser.PickDetails);
				pickProcesser.Exceute(orderitem.Key);
				shippingPicks.AddRange(pickProcesser.PickDetails);
				// Every task of the order gets the status, including tasks skipped after the
				// quantity ran out.
				foreach (wave_pick_task_detail item2 in orderitem.Value)
				{
					item2.ORDER_STATUS_SC = new int?(this._pickProc.Order.ORDER_STATUS_SC);
				}
				if (this._pickQty == 0m)
				{
					break;
				}
			}
			// Clones join both task lists so later steps in this service see the split rows too.
			if (newPicks.Count > 0)
			{
				this.AllPickTaskDetails.AddRange(newPicks);
				this._canPickTaskDetails.AddRange(newPicks);
				this.UnitOfWorkWrap.Insert<wave_pick_task_detail>(newPicks);
			}
			// Auto-commit is turned off before the carton container is created, and the customer
			// is taken from the first pickable task.
			this._containerService.DisabledAutoCommit();
			this.CreateCartonContainer(this._cartonNo, this.CanPickTaskDetails.First<wave_pick_task_detail>().CUSTOMER_ID, this._canPickTaskData, null);
			this._containerService.Attached(shippingPicks, true);
		}

		private void CheckDistributeUser(List<ShippingOrderQueryDTO> orders)
		{
			if (orders == null || !orders.Any<ShippingOrderQueryDTO>())
			{
				return;
			}
			// A blank SHIP_NAME counts as not yet distributed, so only orders whose distributor is
			// a different user fail.
			List<ShippingOrderQueryDTO> loginError = (from p in orders
			where !string.IsNullOrEmpty(p.SHIP_NAME) && p.SHIP_NAME != this.LoginUser.UserID
			select p).ToList<ShippingOrderQueryDTO>();
			if (loginError != null && loginError.Any<ShippingOrderQueryDTO>())
			{
				// The message lists each distinct distributor name once.
				throw new BusinessException(("存在已分货的订单,分货人" + string.Join(",", (from p in loginError
				select p.SHIP_NAME).Distinct<string>().ToList<string>()) + "!").R());
			}
		}
	}
}
