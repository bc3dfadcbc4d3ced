/*
 * Rebuilds an inventory transfer order's quantities and statuses from its pick records, and builds
 * new transfer lines from inventory records. RepairDetail first sums the pick records into each
 * line and sets the line status. RepireOrder then uses those line totals to reset the start and
 * end dates of the allocate and confirm steps, and derives the order status from those dates, so
 * RepairDetail must run before RepireOrder. GenerateDetailByInvs draws quantities from inventory
 * and records what it takes in a per-instance dictionary, so later calls on the same service
 * instance see less available stock.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Data;
using Quantum.FrameWorkCore.Sessions;
using Quantum.FrameWorkCore.WebUI;
using AutoMapper;
using Quantum.FrameWorkCore.AuthCenter.TranModels;
using Quantum.FrameWorkCore.UserSession;
using System.Data;
using System.Data.Common;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Exceptions;
using Quantum.FrameWorkCore.Attributes;
using Quantum.FrameworkExtensions.Data;
using Quantum.FrameworkExtensions.Data.Dao;
using Quantum.FrameworkExtensions.Data.DataQueryCondition;
using Quantum.FrameworkExtensions.Data.DataQueryCondition.EAST;
using QuantumEAST.DataQuery.Constant;
using SCM.Contract.Common.Constant;
using SCM.Contract.TMS7.Constant;
using SCM.Contract.TMS7.DTO.Common;
using SCM.Contract.TMS7.IService;
using SCM.Contract.WMS7.DTO.basic;
using SCM.Contract.WMS7.DTO.invmove;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.ExceptionQueryService;
using SCM.WMS7.Service.Manager;
using SCM.WMS7.Service.VIEW;
using VInventory = SCM.WMS7.Model.Models.vinventory;
using Quantum.FrameWorkCore.EFEx;
using System.Linq.Expressions;
using System.Transactions;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Audit;
using SCM.WMS7.DTO.Basic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Framework.Sids;
using SCM.WMS7.Service.Builder;
using SCM.WMS7.Service.Coll;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Lot;
using SCM.WMS7.Service.QueryService;
using Quantum.IComparableOp;
using SCM.WMS7.Service.IService.Ord;
using System.Collections.Concurrent;
using SCM.WMS7.Service.QueryService.Inv;
using Quantum.Applications.QuantumLock;
using SCM.WMS7.Service.Exceptions.Inv;
using SCM.WMS7.Service.IService.Inv;
using SCM.WMS7.Service.Order;

namespace SCM.WMS7.Service.Inv
{
	public partial class InvTransferServiceNew : BaseService, IInvTransferServiceNew
	{
		private void RepairDetail()
		{
			// Pick records are grouped by line id once, so each line finds its own picks with a
			// dictionary lookup.
			var pickDetailsDic = ProcessData.GroupBy(n => n.LINE_ID).ToDictionary(n => n.Key, n => n.ToArray());
			foreach (var detail in Details)
			{
				RepairDetailQty(detail, pickDetailsDic);
				RepairDetailStatus(detail);
			}
		}

		private void RepairDetailQty(inv_transfer_detail detail, Dictionary<decimal, inv_transfer_pick_detail[]> allPicks)
		{
			// A line with no pick records gets an empty array, so both of its totals come out as
			// zero.
			allPicks.TryGetValue(detail.LINE_ID, out var pickDetails);
			pickDetails ??= new inv_transfer_pick_detail[] { };
			// Picks still in New status count as allocated, and picks in any other status count as
			// confirmed. For example, picks of 4 (New) and 6 (another status) give an allocated
			// quantity of 4 and a confirmed quantity of 6.
			detail.TRANSFER_ALLOCATED_QTY =
				pickDetails.Where(n => n.TRANSFER_STATUS_SC == InvTransferStatus.New).Sum(n => n.TRANSFER_QTY.GetValueOrDefault());
			detail.TRANSFER_CONFIRM_QTY =
				pickDetails.Where(n => n.TRANSFER_STATUS_SC != InvTransferStatus.New).Sum(n => n.TRANSFER_QTY.GetValueOrDefault());
		}

		private void RepairDetailStatus(inv_transfer_detail detail)
		{
			// A closed line keeps its status, although its quantities were already recomputed.
			if (detail.TRANSFER_STATUS_SC == InvTransferStatus.Closed)
			{
				return;
			}
			if (detail.TRANSFER_ALLOCATED_QTY == 0 && detail.TRANSFER_CONFIRM_QTY == 0)
			{
				detail.TRANSFER_STATUS_SC = InvTransferStatus.New;
				return;
			}

			if (detail.TRANSFER_CONFIRM_QTY == 0)
			{
				// Example: with a line quantity of 10, allocated 4 and confirmed 0, the status is
				// PartAllocated; allocated 10 and confirmed 0 gives Allocated.
				detail.TRANSFER_STATUS_SC =
					(detail.TRANSFER_ALLOCATED_QTY < detail.TRANSFER_QTY) ? InvTransferStatus.PartAllocated : InvTransferStatus.Allocated;
				return;
			}

			// This line is reached only when something is confirmed. It becomes Confirmed only if
			// nothing is still allocated and the confirmed quantity reaches the line quantity.
			// Allocated 4 with confirmed 6 gives PartConfirmed.
			detail.TRANSFER_STATUS_SC =
				!(detail.TRANSFER_ALLOCATED_QTY > 0) && !(detail.TRANSFER_CONFIRM_QTY < detail.TRANSFER_QTY) ?
					InvTransferStatus.Confirmed :
					InvTransferStatus.PartConfirmed;
		}

		private void RepireOrder()
		{
			// The order matters: the step dates are rebuilt from the line totals, and the order
			// status is read from those dates.
			RepireOrderQty();
			RepireProcess();
			RepireOrderStatus();
		}

		/// <summary>
		/// Rebuilds the dates of the allocate and confirm steps from the lines.
		/// </summary>
		private void RepireProcess()
		{
			foreach (var item in AllProcess.Where(n => n.STATUS == InvTransferStatus.Allocated || n.STATUS == InvTransferStatus.Confirmed))
			{
				if (item.STATUS == InvTransferStatus.Allocated)
				{
					// The allocate step counts confirmed quantities as well, because a confirmed
					// quantity was allocated first.
					RepireAllocateProcess(item);
				}
				else
				{
					RepireConfirmProcess(item);
				}
			}
		}

		private void RepireOrderQty()
		{
			order.TOTAL_CONFIRM_QTY = Details.Sum(n => n.TRANSFER_CONFIRM_QTY.GetValueOrDefault());
		}

		private void RepireAllocateProcess(inv_transfer_status process)
		{
			// Both dates are cleared and then restored only when the lines support them. An
			// existing date is kept; a missing one is set to now.
			var tempB = process.EXECUTE_B_DATE;
			var tempE = process.EXECUTE_E_DATE;
			process.EXECUTE_B_DATE = null;
			process.EXECUTE_E_DATE = null;
			if (Details.Any(n => (n.TRANSFER_ALLOCATED_QTY > 0) || (n.TRANSFER_CONFIRM_QTY > 0)))
			{
				process.EXECUTE_B_DATE = tempB ?? DateTime.Now;
				// The step ends once, on every line, allocated plus confirmed reaches the line
				// quantity.
				if (!Details.Any(n =>
				n.TRANSFER_QTY > (n.TRANSFER_ALLOCATED_QTY + n.TRANSFER_CONFIRM_QTY)))
				{
					process.EXECUTE_E_DATE = tempE ?? DateTime.Now;
				}
			}
		}

		private void RepireConfirmProcess(inv_transfer_status process)
		{
			var tempB = process.EXECUTE_B_DATE;
			var tempE = process.EXECUTE_E_DATE;
			process.EXECUTE_B_DATE = null;
			process.EXECUTE_E_DATE = null;
			if (Details.Any(n => n.TRANSFER_CONFIRM_QTY > 0))
			{
				process.EXECUTE_B_DATE = tempB ?? DateTime.Now;
				// The confirm step ends only when no line has any allocated quantity left and
				// every line is fully confirmed.
				if (!Details.Any(n => (n.TRANSFER_ALLOCATED_QTY > 0) || (n.TRANSFER_QTY > n.TRANSFER_CONFIRM_QTY)))
				{
					process.EXECUTE_E_DATE = tempE ?? DateTime.Now;
				}
			}
		}

		private void RepireOrderStatus()
		{
			if (order.TRANSFER_STATUS_SC == InvTransferStatus.Closed)
			{
				return;
			}
			// First throws if the order has no allocate or confirm step record. The checks below
			// run from the furthest step back, so a finished confirm step outranks everything
			// else.
			var allocateProcess = AllProcess.First(n => n.STATUS == InvTransferStatus.Allocated);
			var confirmProcess = AllProcess.First(n => n.STATUS == InvTransferStatus.Confirmed);
			if (confirmProcess.EXECUTE_E_DATE != null)
			{
				order.TRANSFER_STATUS_SC = InvTransferStatus.Confirmed;
			}
			else if (confirmProcess.EXECUTE_B_DATE != null)
			{
				order.TRANSFER_STATUS_SC = InvTransferStatus.PartConfirmed;
			}
			else if (allocateProcess.EXECUTE_E_DATE != null)
			{
				order.TRANSFER_STATUS_SC = InvTransferStatus.Allocated;
			}
			else if (allocateProcess.EXECUTE_B_DATE != null)
			{
				order.TRANSFER_STATUS_SC = InvTransferStatus.PartAllocated;
			}
			else
			{
				order.TRANSFER_STATUS_SC = InvTransferStatus.New;
			}
		}

		/// <summary>
		/// Holds the remaining quantity of each inventory record already drawn on by this instance.
		/// A record enters the dictionary only when it is first reduced.
		/// </summary>
		private Dictionary<VInventory, decimal> UsedInvs => usedInvs ??= new Dictionary<VInventory, decimal>();
		private Dictionary<VInventory, decimal> usedInvs;
		private Dictionary<InvTransferDetailDTO, VInventory> detailInvRelations;

		public decimal GetAvailableQty(VInventory inv)
		{
			// A record not drawn on yet reports its own AVAILABLE_QTY; a missing value counts as
			// zero.
			return UsedInvs.ContainsKey(inv) ? UsedInvs[inv] : inv.AVAILABLE_QTY.GetValueOrDefault();
		}

		private void ReduceAvailableQty(VInventory inv, decimal qty)
		{
			if (!UsedInvs.ContainsKey(inv))
			{
				// On the first reduction the entry is seeded with the record's own available
				// quantity, so later reductions subtract from the tracked remainder.
				UsedInvs.Add(inv, inv.AVAILABLE_QTY.GetValueOrDefault());
			}
			UsedInvs[inv] -= qty;
		}

		public List<InvTransferDetailDTO> GenerateDetailByInvs(InvTransferDTO order, List<VInventory> invs, InvKey toInvInfo, LotAttributeDTO toSkuLot, decimal? moveQty = null,UDFSettingDTO udf = null)
		{
			detailInvRelations ??= new Dictionary<InvTransferDetailDTO, VInventory>();
			// Inventory is grouped by SKU, location, LPN, lot and case, and each group becomes one
			// line offering the group's total remaining quantity.
			List<InvTransferDetailDTO> details = invs.GroupBy(m => new { m.SKU_ID, m.LOC, m.LPN_ID, m.LOT, m.CASE_ID }).OrderBy(n => n.Key.SKU_ID).Select(n =>
			{
				var sample = n.First();
				var avlQty = n.Sum(m => GetAvailableQty(m));
				InvTransferDetailDTO detail = new InvTransferDetailDTO
				{
					skuId = sample.SKU_ID,
					toLpnId = toInvInfo?.LPN_ID,
					toCaseId = toInvInfo?.CASE_ID,
					toLoc = toInvInfo?.LOC,
					qty = avlQty,
					UDF = udf,
					toSkuLot = toSkuLot,
					invList = new List<InvQueryDTO>()
					{
						new InvQueryDTO()
						{
							OWNER_ID = order.ownerId,
							SKU_ID = sample.SKU_ID,
							USABLE_QTY = avlQty,
							LOC = sample.LOC,
							LPN_ID = sample.LPN_ID,
							CASE_ID = sample.CASE_ID,
							LOT= sample.LOT
						}
					}
				
				};
				// Each line is tied to the first record of its group, and only that record is
				// reduced later.
				detailInvRelations.Add(detail, sample);
				return detail;
			}).ToList();
			// Without moveQty, every group is returned at its full remaining quantity and no stock
			// is reserved.
			if (moveQty != null)
			{
				var reserveQty = moveQty.Value;
				if (reserveQty == 0)
				{
					throw new BusinessException(C.R("InvMoveServiceNew_00017"));
				}
				var tmpList = new List<InvTransferDetailDTO>();
				foreach (var detail in details)
				{
					if (detail.qty != 0)
					{
						// Lines are filled in SKU order. Example: moveQty 15 over lines of 10, 0
						// and 8 gives lines of 10 and 5; the zero line is skipped and the loop
						// stops.
						var useQty = Math.Min(reserveQty, detail.qty.Value);
						detail.qty = useQty;
						detail.invList[0].USABLE_QTY = useQty;
						reserveQty -= useQty;
						tmpList.Add(detail);
						ReduceAvailableQty(detailInvRelations[detail], useQty);
						if (reserveQty == 0)
						{
							break;
						}
					}
				}
				if (reserveQty > 0)
				{
					// The message reports the raw AVAILABLE_QTY total of the inventory passed in,
					// not the tracked remainder.
					throw new BusinessException(String.Format(C.R("InvMoveServiceNew_00018"), moveQty, invs.Sum(n => n.AVAILABLE_QTY)), "InvNotEnough");
				}
				details = tmpList;
			}
			return details;
		}

		public Tuple<InvTransferEditDTO, List<InvTransferDetailEditDTO>> GenerateByInvs(InvTransferDTO order, List<VInventory> invs, InvKey toInvInfo, LotAttributeDTO toSkuLot,UDFSettingDTO udf = null, decimal? moveQty = null)
		{
			// The UDF settings are applied only when the order is generated, not to the individual
			// lines.
			List<InvTransferDetailDTO> tmpDetails = GenerateDetailByInvs(order, invs, toInvInfo, toSkuLot, moveQty,null);
			return this.Generate(order, tmpDetails,udf);
		}

		/// <summary>
		/// The transfer order and lines built from the header and line information by the
		/// transfer processor (with the UDF settings), as InvMoveServiceNew builds move orders.
		/// </summary>
		public Tuple<InvTransferEditDTO, List<InvTransferDetailEditDTO>> Generate(InvTransferDTO order, List<InvTransferDetailDTO> details, UDFSettingDTO udf)
		{
			var processor = unity.Resolve<SCM.WMS7.Service.Common.Processor.Inv.InvTransferProcessor>();
			// The UDF settings are set before Init, which builds OrderDTO and DetailDTOs from the
			// order and lines.
			processor.SetUdf(udf);
			processor.Init(order, details);
			return new Tuple<InvTransferEditDTO, List<InvTransferDetailEditDTO>>(processor.OrderDTO, processor.DetailDTOs);
		}

		private int GetDetailStatus(inv_transfer_detail detail)
		{
			// Confirmed quantity takes precedence, so a line that is part confirmed is reported as
			// confirmed whatever its allocation.
			if (detail.TRANSFER_CONFIRM_QTY > 0)
			{
				if (detail.TRANSFER_CONFIRM_QTY < detail.TRANSFER_QTY)
				{
					return InvTransferStatus.PartConfirmed;
				}
				return InvTransferStatus.Confirmed;
			}
			else if (detail.TRANSFER_ALLOCATED_QTY > 0)
			{
				if (detail.TRANSFER_ALLOCATED_QTY < detail.TRANSFER_QTY)
				{
					return InvTransferStatus.PartAllocated;
				}
				return InvTransferStatus.Allocated;
			}
			return InvTransferStatus.New;
		}

		/// <summary>
		/// A new array is built on every access.
		/// </summary>
		private int[] InvalidStatus => new int[] { CommonStatus.Closed, CommonStatus.Cancelled };

		private int GetOrderStatus()
		{
			// Pick records on the order whose line id is not among the active lines are read from
			// the repository, and their statuses are pooled with the active lines' statuses.
			var lineIds = this.Details.Where(n => !InvalidStatus.Contains(n.TRANSFER_STATUS_SC)).Select(n => n.LINE_ID).ToArray();
			var allStatus = repo.GetQueryableByQuery<inv_transfer_pick_detail>(x => x.TRANSFER_ID == order.TRANSFER_ID
					     && !lineIds.Contains(x.LINE_ID) && !InvalidStatus.Contains(x.TRANSFER_STATUS_SC)).Select(x => x.TRANSFER_STATUS_SC).ToList();
			allStatus.AddRange(Details.Where(n => !InvalidStatus.Contains(n.TRANSFER_STATUS_SC)).Select(x => x.TRANSFER_STATUS_SC));
			// If all statuses are equal, that status is returned. An empty pool returns 0 through
			// FirstOrDefault.
			if (allStatus.Distinct().Count() <= 1)
			{
				return allStatus.FirstOrDefault();
			}
			// With mixed statuses, the largest code decides: a confirm code gives PartConfirmed,
			// an allocate code gives PartAllocated.
			var max = allStatus.Max();
			var confirmedStatus = new List<int>() { InvTransferStatus.PartConfirmed, InvTransferStatus.Confirmed };
			var allocateStatus = new List<int>() { InvTransferStatus.PartAllocated, InvTransferStatus.Allocated };
			if (confirmedStatus.Contains(max))
			{
				return InvTransferStatus.PartConfirmed;
			}
			else if (allocateStatus.Contains(max))
			{
				return InvTransferStatus.PartAllocated;
			}
			return InvTransferStatus.New;
		}

		private void UpdateProcessStatus(int step, bool isForward = false)
		{
			var currentProcess = this.AllProcess.FirstOrDefault(n => n.STATUS == step);
			if (currentProcess == null)
			{
				// The order must have a step record for the requested status code; otherwise a
				// business error naming the step is thrown.
				throw new BusinessException(C.R("InvTransferServiceNew_00003").FormatStr(step));
			}
			if (!isForward)
			{
				// A step moved forward keeps its first start date and records the current user. It
				// is also closed when the order status code is a multiple of ten.
				currentProcess.EXECUTE_B_DATE = currentProcess.EXECUTE_B_DATE ?? DateTime.Now;
				currentProcess.CREATED_BY = UserContext.GetLoginUser().UserID;
				if (order.TRANSFER_STATUS_SC % 10 == 0)
				{
                    currentProcess.EXECUTE_E_DATE = DateTime.Now;
				}
			}
			else
			{
				// A rollback always clears the end date. When the order status code is a multiple
				// of ten, it also clears the start date and user.
				currentProcess.EXECUTE_E_DATE = null;
				if (order.TRANSFER_STATUS_SC % 10 == 0)
				{
					currentProcess.EXECUTE_B_DATE = null;
					currentProcess.CREATED_BY = null;
				}
			}
			// The operation flow is recomputed from all step records after the change.
			order.INV_TRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(order.TRANSFER_ID, order.INV_TRANSFER_OPERATION_FLOW, AllProcess, "INVTRANSFER", false);
			FillService.AutoFillModelData(currentProcess);
		}

		private void CheckWavePickTaskDoing()
		{
			// The PickTask lock is taken for this warehouse with a 10 expiry and a related
			// condition, then released by disposal as soon as Lock returns.
			using (QuantumLockManagerProxy checkManager = QuantumLockManagerProxy.GetQuantumLockManager("PickTask"))
			{
				checkManager.SetWhId(CommonMethod.GetWhGid(unity));
				checkManager.SetExpireTime(10);
				checkManager.SetRelatedCondition(true);
				checkManager.Lock();
			}
		}

		/// <summary>
		/// 验证可分配数量
		/// </summary>
		/// <param name="availableAllocateQty">可用量</param>
		private void CheckAvailableAllocateQty(decimal availableAllocateQty, decimal needAllocateQty)
		{
			// An available quantity equal to the needed quantity passes.
			if (availableAllocateQty < needAllocateQty)
			{
				throw new BusinessException(string.Format(C.R("Inv_000213"), availableAllocateQty, needAllocateQty));
			}
		}
	}
}
