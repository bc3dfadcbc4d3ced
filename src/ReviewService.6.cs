/*
 * Reverses the outbound work on shipping orders and moves their picked stock to a handover
 * location through an inventory move. For each order, RevertPickAllocateMove takes a per-order
 * lock, cancels the review and, for cancelled orders, the shipping-container lines. It then
 * cancels picking, allocation and the order itself, and each of the last two runs only when the
 * step before it returned results with no failure. Once the order is cancelled, SetInvMoveInfo
 * builds the move header and SetInvMoveDetailInfo builds one move line per picked record.
 * InvInfoService then saves, allocates and confirms that move line by line, and allocates or
 * confirms it as a whole. Every step writes into one SyncResult list, while SetPutawayDetail
 * separately turns one pick record into a one-line putaway list.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.Framework.Model.Config;
using Quantum.FrameWorkCore.Log;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Api;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using FunctionStatusProxyService;
using SCM.WMS7.Service.ApiWork;
using static FunctionStatusProxyService.QuantumLockManagerProxy;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.Util;

namespace SCM.WMS7.Service
{
	public partial class ReviewService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IReviewService
	{
		/// <summary>
		/// 回退分配移动
		/// </summary>
		/// <param name="orderIds"></param>
		/// <param name="toLoc">拣货交接库位</param>
		/// <param name="wh"></param>
		/// <param name="isConfirm">是否确认入库 false-不确认，可以再移行修改；true-直接确认</param>
		public List<SyncResult> RevertPickAllocateMove(List<String> orderIds, String toLoc, String wh, bool isConfirm = false)
		{
			// Holds only the failures from the cancel steps plus the move results; a null or empty
			// orderIds returns it empty.
			var list = new List<SyncResult>();
			if (orderIds != null && orderIds.Count > 0)
			{
				// All repositories and services below are resolved from the container for wh.
				var container = UnityTool.GetUnityContainer(wh);
				var shippingPickDetailRepo = container.Resolve<CrudRepository<shipping_pick_detail>>();
				var invMovePickDetailRepo = container.Resolve<CrudRepository<inv_move_pick_detail>>();
				var locationRepo = container.Resolve<CrudRepository<location>>();
				var shippingContainerDetailRepo = container.Resolve<CrudRepository<shipping_container_detail>>();
				var crudRepositoryBase = container.Resolve<CrudRepositoryBase>();
				var outboundInfoService = container.Resolve<OutboundInfoService>();
				var invInfoService = container.Resolve<InvInfoService>();
				var shippingContainerService = container.Resolve<ShippingContainerService>();
				var configQueryDto = container.Resolve<WHConfigQueryDTO>();
				//交接库位
				if (string.IsNullOrEmpty(toLoc))
				{
					// With no toLoc given, system setting SYS-10014 supplies the handover
					// location; if it is missing or empty, one failure with no order id is
					// returned and no order is touched.
					var toLocSetting = CacheMethod.GetSysSetting("SYS-10014", container);
					if (toLocSetting != null && !string.IsNullOrEmpty(toLocSetting.VALUE))
					{
						toLoc = toLocSetting.VALUE;
					}
					else
					{
						list.Add(new SyncResult
						{
							WH_ID = wh,
							DATA_ID = "",
							DATA_LINE_ID = "",
							IS_OK = Constant.DEF_N,
							ERROR_MSG = C.R("ReviewService_000031")
						});
						return list;
					}
				}
				// The location must exist and have a LOC value; otherwise one failure naming toLoc
				// is returned before any order is processed.
				var toLocModel = locationRepo.GetByID(toLoc);
				if (toLocModel == null || string.IsNullOrEmpty(toLocModel.LOC))
				{
					var errorMsg = string.Format(C.R("ReviewService_000030"), toLoc);
					list.Add(new SyncResult
					{
						WH_ID = wh,
						DATA_ID = "",
						DATA_LINE_ID = "",
						IS_OK = Constant.DEF_N,
						ERROR_MSG = errorMsg
					});
					return list;
				}

				// An id that finds no shipping_order is skipped and adds no result.
				for (int i = 0; i < orderIds.Count; i++)
				{
					var orderModel = crudRepositoryBase.GetByID<shipping_order>(orderIds[i]);
					if (orderModel == null) continue;

					// The lock is keyed on this method name and the order id and lives for this
					// using block, so it covers one order at a time; a continue inside the block
					// still disposes it.
					using (var service = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("RevertPickAllocateMove", orderModel.SHIPPING_ORDER_ID))
					{
						InvMoveEditDTO invMoveDTO = null;
						service.SetWhId(wh);
						// The expiry is sixteen times
						// DateTimeConstants.Total5MinutesToMillisecond.
						service.SetExpireTime(Quantum.Framework.Core.DateTimeEx.DateTimeConstants.Total5MinutesToMillisecond * 16);
						// Locking comes before the check below, so the existing-move test and all
						// later steps run under the lock; an inv_move whose EXTERNAL_MOVE_ID
						// equals the order id, as SetInvMoveInfo writes it, marks an order already
						// reverted, which gets a failure and is skipped.
						service.Lock();
						//订单已经生成移动，则无法再回退
						if (_repo.Get<inv_move>(p => p.EXTERNAL_MOVE_ID == orderModel.SHIPPING_ORDER_ID) != null)
						{
							list.Add(new SyncResult
							{
								WH_ID = wh,
								DATA_ID = orderModel.SHIPPING_ORDER_ID,
								DATA_LINE_ID = "",
								IS_OK = Constant.DEF_N,
								ERROR_MSG = C.R("订单[" + orderModel.SHIPPING_ORDER_ID + "]已生成移动单")
							});
							continue;
						}
						//取消出库复核
						if (orderModel.ORDER_STATUS_SC == OrderStatus.PartReviewed || orderModel.ORDER_STATUS_SC == OrderStatus.Reviewed)
						{
							// A reviewed or part-reviewed order first has its review cancelled
							// through CancleReview, using the order's shipping_packing record.
							var shippingPackingModel = crudRepositoryBase.Get<shipping_packing>(p => p.SHIPPING_ORDER_ID == orderModel.SHIPPING_ORDER_ID);
							CancleReview(shippingPackingModel.SHIPPING_PACKING_ID);
						}

						//查询出货单拣货信息
						var shippingPickDetailList = shippingPickDetailRepo.GetByQuery(q => q.SHIPPING_ORDER_ID == orderModel.SHIPPING_ORDER_ID
							  && q.PICKED_QTY > (decimal?)(decimal)0);
						//如果取消订单，同时删除拣货装箱数据
						if (orderModel.IS_CANCEL == Constant.DEF_Y)
						{
							// Only pick records with PICKED_QTY above zero are used, here and for
							// the move; the shipping-container lines that hold those picks are
							// deleted one container at a time.
							var pickIds = shippingPickDetailList.Select(p => p.PICK_ID).ToList();
							var sctDetailList = shippingContainerDetailRepo.GetByQuery(sc => pickIds.Contains(sc.PICK_ID));
							//--删除SCT
							if (sctDetailList.Any())
							{
								var groupBySct = sctDetailList.GroupBy(p => p.SHIPPING_CONTAINER_ID);
								foreach (var item in groupBySct)
								{
									var scPickIDs = item.Select(p => p.PICK_ID).ToList();
									var scPickList = shippingPickDetailList.FindAll(p => scPickIDs.Contains(p.PICK_ID));
									var deleteCTList =
										WmsAutoMapper.Mapper.Map<List<shipping_container_detail>, List<ShippingContainerDetailQueryDTO>>(item.ToList());
									shippingContainerService.IsCheckStatus = false;
									shippingContainerService.DeleteShippingContainerDetail(item.Key, deleteCTList, scPickList);
								}
							}
						}
						List<SyncResult> syncResultListCancelPick;
						// CancelPick runs with the work context of its own child container, which
						// is disposed right after the call; CancelAllocate below does the same.
						using (var newcontainer = UnityTool.GetCreateChildContainer(wh))
						{
							var childCon = newcontainer.WorkContext as IWmsWorkContext;
							syncResultListCancelPick = outboundInfoService.CancelPick(orderModel.SHIPPING_ORDER_ID, configQueryDto, childCon);
						}
						LogEx.LogInfo(string.Format(C.R("ReviewService_000032"), JsonConvert.JsonSerializer(syncResultListCancelPick)));
						// Only failed results are kept, so a fully successful cancel adds nothing
						// to the returned list.
						list.AddRange(syncResultListCancelPick.Where(s => s.IS_OK == Constant.DEF_N));
						var syncResultListCancelAllocate = new List<SyncResult>();
						// Allocation is cancelled only if CancelPick returned at least one result
						// and none failed; an empty result leaves syncResultListCancelAllocate
						// empty, so the order is not cancelled and no move is made.
						if (syncResultListCancelPick.Count > 0)
						{
							if (syncResultListCancelPick.FirstOrDefault(s => s.IS_OK == Constant.DEF_N) == null)
							{
								using (var newcontainer = UnityTool.GetCreateChildContainer(wh))
								{
									var childCon = newcontainer.WorkContext as IWmsWorkContext;
									syncResultListCancelAllocate = outboundInfoService.CancelAllocate(orderModel.SHIPPING_ORDER_ID, configQueryDto, childCon);
								}
							}
						}
						LogEx.LogInfo(string.Format(C.R("ReviewService_000033"), JsonConvert.JsonSerializer(syncResultListCancelAllocate)));
						list.AddRange(syncResultListCancelAllocate.Where(s => s.IS_OK == Constant.DEF_N));
						var isCancel = false;
						if (syncResultListCancelAllocate.Count > 0)
						{
							if (syncResultListCancelAllocate.FirstOrDefault(s => s.IS_OK == Constant.DEF_N) == null)
							{
								// Reload refreshes orderModel from the store after the pick and
								// allocation cancels; CancelOrder gets the order id as a
								// one-element row array.
								crudRepositoryBase.Reload<shipping_order>(orderModel);
								var errMessage = outboundInfoService.CancelOrder(new List<object[]> { new object[] { orderModel.SHIPPING_ORDER_ID } }, container, true);
								LogEx.LogInfo(string.Format(C.R("ReviewService_000034"), errMessage));
								// An empty message from CancelOrder means success; any other text
								// becomes this order's failure, and no move is built.
								isCancel = string.IsNullOrEmpty(errMessage);
								if (!isCancel)
								{
									list.Add(new SyncResult
									{
										WH_ID = wh,
										DATA_ID = orderModel.SHIPPING_ORDER_ID,
										DATA_LINE_ID = "",
										IS_OK = Constant.DEF_N,
										ERROR_MSG = errMessage
									});
								}
							}
						}
						if (isCancel)
						{
							// The move header takes warehouse and owners from the first picked
							// record.
							invMoveDTO = SetInvMoveInfo(shippingPickDetailList[0], orderModel.EXTERNAL_ORDER_ID);
						}
						if (invMoveDTO != null)
						{
							var lineIds = new List<string>();
							// An empty or whitespace result from SaveInvMove means the header was
							// saved. Any other text is an error, and it is returned for the
							// order.
							var saveMsg = invInfoService.SaveInvMove(invMoveDTO);
							if (string.IsNullOrWhiteSpace(saveMsg))
							{
								// lineIds receives the detail line numbers as strings, which the
								// allocate and confirm calls below take.
								var detailList = SetInvMoveDetailInfo(shippingPickDetailList, invMoveDTO.MOVE_ID, toLoc, container, out lineIds);
								var syncResultList = invInfoService.SaveInvMoveInfo("", detailList);
								LogEx.LogInfo(string.Format(C.R("ReviewService_000035"), JsonConvert.JsonSerializer(syncResultList)));
								// Line-level allocation and confirmation run only if every detail
								// saved; otherwise the save results are only logged above and
								// nothing is added for them.
								if (syncResultList.FirstOrDefault(s => s.IS_OK == Constant.DEF_N) == null)
								{
									foreach (var lineId in lineIds)
									{
										invInfoService.DetailAllocate(invMoveDTO.MOVE_ID, lineId);
									}

									// Each line's GUID is read from inv_move_pick_detail by
									// matching LINE_ID to the parsed line number, for example "2"
									// matches LINE_ID 2, and is passed to DetailConfirm.
									var invMovePickDetailList = invMovePickDetailRepo.GetByQuery(q => q.MOVE_ID == invMoveDTO.MOVE_ID);
									if (invMovePickDetailList != null && invMovePickDetailList.Count > 0)
									{
										foreach (var lineId in lineIds)
										{
											var guid = invMovePickDetailList.Where(a => a.LINE_ID == decimal.Parse(lineId)).First().GUID.ToString();
											invInfoService.DetailConfirm(invMoveDTO.MOVE_ID, lineId, guid);
										}
									}
									// This order's move results are added to the returned list.
									var moveResultList = invInfoService.Allocate(invMoveDTO.MOVE_ID);
									// With isConfirm, the Confirm results replace the Allocate
									// results in what is returned.
									if (isConfirm)
									{
										moveResultList = invInfoService.Confirm(invMoveDTO.MOVE_ID);
									}
									list.AddRange(moveResultList);
								}
							}
							else
							{
								list.Add(new SyncResult
								{
									WH_ID = wh,
									DATA_ID = orderModel.SHIPPING_ORDER_ID,
									DATA_LINE_ID = "",
									IS_OK = Constant.DEF_N,
									ERROR_MSG = saveMsg
								});
							}
						}
					}
				}
			}
			return list;
		}

		/// <summary>
		/// 移动单头: the move that takes the order's picked stock back; EXTERNAL_MOVE_ID is the order
		/// (RevertPickAllocateMove checks it so an order is moved once), EXTERNAL_MOVE_ID2 its external id.
		/// </summary>
		private InvMoveEditDTO SetInvMoveInfo(shipping_pick_detail pick, string externalOrderId)
		{
			// MOVE_ID is left unset here; the caller reads invMoveDTO.MOVE_ID only after
			// SaveInvMove.
			return new InvMoveEditDTO
			{
				WH_ID = pick.WH_ID,
				OWNER_ID = pick.OWNER_ID,
				SKU_OWNER_ID = pick.SKU_OWNER_ID,
				EXTERNAL_MOVE_ID = pick.SHIPPING_ORDER_ID,
				EXTERNAL_MOVE_ID2 = externalOrderId,
				MOVE_STATUS_SC = InvMoveStatus.New,
				MOVE_DATE = DateTime.Now
			};
		}

		/// <summary>
		/// 移动明细: one line a pick record, moving its picked quantity from where the pick put it
		/// (TO_LOC / TO_LPN_ID / TO_CASE_ID) to toLoc; lineIds gets the line numbers.
		/// </summary>
		private List<InvMoveDetailEditDTO> SetInvMoveDetailInfo(List<shipping_pick_detail> picks, string moveId, string toLoc, IWmsWorkContext unity, out List<string> lineIds)
		{
			lineIds = new List<string>();
			var details = new List<InvMoveDetailEditDTO>();
			decimal lineId = 1;
			foreach (var pick in picks)
			{
				// REF_ID and REF_DETAIL_ID tie each move line back to its order and pick record.
				details.Add(new InvMoveDetailEditDTO
				{
					WH_ID = pick.WH_ID,
					MOVE_ID = moveId,
					LINE_ID = lineId,
					MOVE_STATUS_SC = InvMoveStatus.New,
					OWNER_ID = pick.OWNER_ID,
					SKU_OWNER_ID = pick.SKU_OWNER_ID,
					SKU_ID = pick.SKU_ID,
					LOT = pick.LOT,
					KEY_LOT = pick.KEY_LOT,
					LOC = pick.TO_LOC,
					LPN_ID = pick.TO_LPN_ID,
					CASE_ID = pick.TO_CASE_ID,
					TO_LOC = toLoc,
					PACK_ID = pick.PACK_ID,
					UOM_ID = pick.UOM_ID,
					EA_UOM_ID = pick.EA_UOM_ID,
					MOVE_QTY = pick.PICKED_QTY,
					REF_ID = pick.SHIPPING_ORDER_ID,
					REF_DETAIL_ID = pick.PICK_ID
				});
				lineIds.Add(lineId.ToString());
				lineId++;
			}
			return details;
		}

		/// <summary>
		/// 设置上架详情
		/// </summary>
		/// <param name="shippingpickdetail"></param>
		/// <param name="toloc"></param>
		/// <returns></returns>
		public List<putaway_detail> SetPutawayDetail(shipping_pick_detail shippingpickdetail, string toloc)
		{
			// The list always has one line, placed at toloc with the pick's own LPN_ID and CASE_ID
			// rather than its TO_ values.
			List<putaway_detail> list = new List<putaway_detail>();
			// PUTAWAY_QTY adds allocated and picked quantity: allocated 2 and picked 3 give 5.
			putaway_detail putawaydetai = new putaway_detail()
			{
				OWNER_ID = shippingpickdetail.OWNER_ID,
				SKU_OWNER_ID = shippingpickdetail.SKU_OWNER_ID,
				SKU_ID = shippingpickdetail.SKU_ID,
				SKU_NAME = shippingpickdetail.SKU_NAME,
				PACK_ID = shippingpickdetail.PACK_ID,
				UOM_ID = shippingpickdetail.UOM_ID,
				EA_UOM_ID = shippingpickdetail.EA_UOM_ID,
				PACK_QTY = shippingpickdetail.PACK_QTY,
				LOC = toloc,
				LPN_ID = shippingpickdetail.LPN_ID,
				CASE_ID = shippingpickdetail.CASE_ID,
				PUTAWAY_QTY = shippingpickdetail.ALLOCATED_QTY + shippingpickdetail.PICKED_QTY
			};
			list.Add(putawaydetai);
			return list;
		}
	}
}
