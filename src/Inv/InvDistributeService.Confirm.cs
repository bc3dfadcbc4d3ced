/*
 * Allocates available inventory to shipping order lines. Initialize maps the order lines into
 * distribution details, filling in the quantity already handled and the customer's order priority,
 * and registers a distribution rule with DistributeRuleService. A confirm method must be called
 * after that, because each one checks that the rule registered. Each confirm method gets the
 * per-line distribution amounts from the rule service, then walks the inventory rows in order and
 * splits each row's available quantity across the lines, counting each line's DISTRIBUTE_QTY down
 * to zero. Confirm drives AllocationProcessor, and also PickProcessor when the target step is
 * Picked or later, while ConfirmToPickDetals only builds pick DTOs.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.SkuManage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.Inv
{
	/// <summary>
	/// 订单库存分配(即库存分配预分配,SNManageService)
	/// </summary>
	public class InvDistributeService
	{
		/// <summary>
		/// Working list of distribution lines: Initialize sets it, the rule service's results
		/// replace it, and the confirm loops count it down.
		/// </summary>
		private List<DistributeDetailQueryDTO> _distributeDetails { get; set; }
		private Quantum.Framework.IWmsWorkContext _unity;
		private CrudRepositoryBase _repo;
		private DistributeRuleService _ruleService;
		private SkuPackService _skuPackService;
		/// <summary>
		/// Target order status for Confirm; picking runs only when this is Picked or higher.
		/// </summary>
		private int _toShippingStep;
		/// <summary>
		/// May be filled from the owner's DISTRIBUTE_RULE_ID during Initialize; also appended to
		/// error messages.
		/// </summary>
		private string _distributeReleId;
		private string _shippingContainerId;
		/// <summary>
		/// 最后一次使用库存的货主Id
		/// </summary>
		public string LastDistrbuteCustomerId
		{
			get
			{
				// Returns null unless a rule registered successfully and the rule service holds a
				// last customer.
				if (!_ruleService.IsRegisterSucceed || _ruleService.LastDistrbuteCustomer == null)
				{
					return null;
				}
				return _ruleService.LastDistrbuteCustomer.CUSTOMER_ID;
			}
		}
		private ShippingOrderOptions _options;

		public InvDistributeService(Quantum.Framework.IWmsWorkContext unity)
		{
			_unity = unity;
			_toShippingStep = OrderStatus.Allocated;
			InitUnity();
		}

		private void InitUnity()
		{
			_ruleService = _unity.Resolve<DistributeRuleService>();
			_repo = _unity.Resolve<CrudRepositoryBase>();
			_skuPackService = new SkuPackService(_unity);
		}

		/// <summary>
		/// 初始话设置
		/// </summary>
		/// <param name="shippingDetails"></param>
		/// <param name="distributeReleId"></param>
		public void Initialize(List<ShippingOrderDetailQueryDTO> shippingDetails, string distributeReleId,ShippingOrderOptions options =null, string shippingContainerId = null)
		{
			_distributeReleId = distributeReleId;
			_shippingContainerId = shippingContainerId;
            _options = options;
            // For a null or empty list nothing is mapped and no rule is registered here.
            if (shippingDetails != null && shippingDetails.Count > 0)
			{
				var customerIds = shippingDetails.Select(n => n.CUSTOMER_ID).ToList();
				var customerList = _repo.GetByQuery<customer>(n => customerIds.Contains(n.CUSTOMER_ID), true);
				_distributeDetails = WmsAutoMapper.Mapper.Map<List<ShippingOrderDetailQueryDTO>, List<DistributeDetailQueryDTO>>(shippingDetails);
				foreach (var detail in _distributeDetails)
				{
					// First throws if a mapped detail has no source line with the same order id
					// and line id, so the mapping must keep both keys.
					var shippingDetail = shippingDetails.First(n => n.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && n.LINE_ID == detail.LINE_ID);
					// Example: allocated 3, picked 2 and shipped null give DISTRIBUTED_QTY 5.
					detail.DISTRIBUTED_QTY = shippingDetail.ALLOCATED_QTY.GetValueOrDefault() + shippingDetail.PICKED_QTY.GetValueOrDefault() + shippingDetail.SHIPPED_QTY.GetValueOrDefault();
					var cust = customerList.FirstOrDefault(n => n.CUSTOMER_ID == detail.CUSTOMER_ID);
					if (cust == null)
					{
						// Every detail's customer must be found, else a BusinessException is
						// raised with the customer id appended.
						throw new BusinessException(C.R("Inv_000077") + detail.CUSTOMER_ID);
					}
					detail.ORDER_PRIOR = cust.ORDER_PRIOR;
				}
				// Only the first line's owner is read, so every line here gets that owner's rule.
				if (string.IsNullOrEmpty(_distributeReleId))
				{
					var ownerId = shippingDetails.First().OWNER_ID;
					var owner = _repo.GetByID<SCM.WMS7.Model.Models.owner>(ownerId);
					_distributeReleId = owner.DISTRIBUTE_RULE_ID;
				}
				_ruleService.RegisterRule(_distributeReleId);
			}
		}

		public void Initialize(List<ShippingOrderDetailQueryDTO> shippingDetails, distribute_rule rule, List<customer> customerlist = null)
		{
			_distributeReleId = rule.DISTRIBUTE_RULE_ID;
			if (shippingDetails != null && shippingDetails.Count > 0)
			{
				// Blank customer ids are dropped; if none remain, no lookup runs and ORDER_PRIOR
				// is left unset.
				var customerIds = shippingDetails.Select(n => n.CUSTOMER_ID).Where(w => !string.IsNullOrEmpty(w)).ToList();
				List<customer> customerList = new List<customer>();
				if (customerIds.Any())
				{
					// A caller-supplied customer list replaces the database query and is narrowed
					// to the ids in use.
					if (customerlist != null)
					{
						customerList = customerlist.Where(w => customerIds.Contains(w.CUSTOMER_ID)).ToList();
					}
					else
					{
						customerList = _repo.GetByQuery<customer>(n => customerIds.Contains(n.CUSTOMER_ID), true);
					}

				}

				_distributeDetails = WmsAutoMapper.Mapper.Map<List<ShippingOrderDetailQueryDTO>, List<DistributeDetailQueryDTO>>(shippingDetails);
				foreach (var detail in _distributeDetails)
				{
					var shippingDetail = shippingDetails.First(n => n.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && n.LINE_ID == detail.LINE_ID);
					detail.DISTRIBUTED_QTY = shippingDetail.ALLOCATED_QTY.GetValueOrDefault() + shippingDetail.PICKED_QTY.GetValueOrDefault() + shippingDetail.SHIPPED_QTY.GetValueOrDefault();
					// Once any customer was found, every detail must match one, including a detail
					// whose customer id is blank.
					if (customerList.Any())
					{
						var cust = customerList.FirstOrDefault(n => n.CUSTOMER_ID == detail.CUSTOMER_ID);
						if (cust == null)
						{
							throw new BusinessException(C.R("Inv_000077") + detail.CUSTOMER_ID);
						}
						detail.ORDER_PRIOR = cust.ORDER_PRIOR;
					}
				}
				// Registers the rule object itself rather than looking it up by id.
				_ruleService.RegisterRuleModel(rule);
			}
		}


		/// <summary>
		/// 获取分配规则Id
		/// </summary>
		/// <returns></returns>
		public string GetDistributeRuleId(string ownerId)
		{
			var owner = _repo.GetByID<SCM.WMS7.Model.Models.owner>(ownerId);
			return owner.DISTRIBUTE_RULE_ID;
		}

		/// <summary>
		/// 设置最后一次使用库存的货主
		/// </summary>
		/// <param name="customerId"></param>
		public void SetLastDistrbuteCustomer(string customerId)
		{
			_ruleService.SetLastDistrbuteCustomer(customerId);
		}

		/// <summary>
		/// 设置分配时帮小订单推进到哪一步
		/// </summary>
		/// <param name="step"></param>
		public void SetShippingStep(int step)
		{
			// Values outside Allocated..Shipped are ignored and the previous step is kept.
			if(step >= OrderStatus.Allocated && step <= OrderStatus.Shipped)
			{
				_toShippingStep = step;
			}
		}

		/// <summary>
		/// 返回分配后生成分配记录
		/// </summary>
		/// <param name="vinventoryList"></param>
		/// <returns></returns>
		public List<shipping_pick_detail> Confirm(List<vinventory> vinventoryList, List<shipping_order> orderList = null, List<shipping_order_detail> orderDetialList = null)
		{
			if (!_ruleService.IsRegisterSucceed)
			{
				throw new BusinessException(C.R("Inv_000078") + ":" + _distributeReleId);
			}
			if (vinventoryList == null || vinventoryList.Count == 0)
			{
				throw new BusinessException(C.R("Inv_000079"));
			}
			// The sum of all rows' AVAILABLE_QTY goes to the rule service, which returns the
			// details with DISTRIBUTE_QTY set; "3" is passed through unchanged.
			_distributeDetails = this._ruleService.CalcDistributeQty(vinventoryList.Sum(n => n.AVAILABLE_QTY.GetValueOrDefault()), _distributeDetails, "3");
			if (_distributeDetails != null)
			{
				// Lines given nothing are dropped, and CheckCanDistribute then throws if none
				// remain.
				_distributeDetails.RemoveAll(n => n.DISTRIBUTE_QTY <= 0);
			}
			CheckCanDistribute(_distributeDetails);
			var unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
			var allocationProcessor = _unity.Resolve<AllocationProcessor>();
			var pickProcessor = _unity.Resolve<PickProcessor>();
			var pickDetailList = new List<shipping_pick_detail>();
			// waitingAllocatedQty is what is left of the current inventory row, and index is the
			// next row to load.
			decimal waitingAllocatedQty = 0;
			var index = 0;
			vinventory vinventory = null;
			bool first = true;
			allocationProcessor.SetOptions(_options);
			pickProcessor.SetOptions(_options);
			foreach (var detail in _distributeDetails)
			{
				while (detail.DISTRIBUTE_QTY > 0)
				{
					if (waitingAllocatedQty == 0)
					{
						vinventory = vinventoryList[index++];
						waitingAllocatedQty = vinventory.AVAILABLE_QTY.GetValueOrDefault();
					}
					decimal allocatedQty = 0;
					// Comparison is strict: an exact match takes the else branch, which empties
					// the row so that the next pass loads a new one.
					if (waitingAllocatedQty > detail.DISTRIBUTE_QTY)
					{
						allocatedQty = detail.DISTRIBUTE_QTY;
						waitingAllocatedQty -= detail.DISTRIBUTE_QTY;
						detail.DISTRIBUTE_QTY = 0;
					}
					else
					{
						detail.DISTRIBUTE_QTY -= waitingAllocatedQty;
						allocatedQty = waitingAllocatedQty;
						waitingAllocatedQty = 0;
					}
					// When both lists are supplied, the processor is given in-memory entities;
					// otherwise it is given only the order id and line id.
					if (orderDetialList != null && orderList != null)
					{
						allocationProcessor.SetProcessData(orderDetialList.FirstOrDefault(f => f.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && f.LINE_ID == detail.LINE_ID), false, false, orderList.FirstOrDefault(f => f.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID), true);
					}
					else
					{
						allocationProcessor.SetProcessData(detail.SHIPPING_ORDER_ID, detail.LINE_ID);
					}

					if (allocationProcessor.Detail == null)
					{
						throw new BusinessException(C.R("AssetsManager_000018"));
					}
					// One pick DTO is built per chunk, with the order line fields from the
					// processor's Detail and the location, lot, LPN and case from the current
					// inventory row.
					var allocateDetails = new List<ShippingPickDetailQueryDTO>()
					{
						new ShippingPickDetailQueryDTO()
						{
							WH_ID = allocationProcessor.Detail.WH_ID,
							SHIPPING_ORDER_ID = allocationProcessor.Detail.SHIPPING_ORDER_ID,
							ORDER_LINE_ID = allocationProcessor.Detail.LINE_ID,
							ORDER_STATUS_SC = OrderStatus.New.ToString(),
							OWNER_ID = allocationProcessor.Detail.OWNER_ID,
							SKU_ID = allocationProcessor.Detail.SKU_ID,
							SKU_NAME = allocationProcessor.Detail.SKU_NAME,
							ALLOCATED_QTY = allocatedQty,
							PACK_ID = allocationProcessor.Detail.PACK_ID,
							PACK_QTY = allocationProcessor.Detail.PACK_QTY.GetValueOrDefault(),
							UOM_ID = allocationProcessor.Detail.UOM_ID,
							EA_UOM_ID = allocationProcessor.Detail.EA_UOM_ID,
							LOC = vinventory.LOC,
							LOT = vinventory.LOT,
							KEY_LOT = vinventory.KEY_LOT,
							LPN_ID = vinventory.LPN_ID,
							CASE_ID = vinventory.CASE_ID
						}
					};
					var dto = allocateDetails;
					// Only the first chunk in this call runs allocation without IgnoreStatus;
					// every later chunk calls IgnoreStatus first.
					if (first)
					{
						first = false;
					}
					else
					{
						allocationProcessor.IgnoreStatus();
					}
					allocationProcessor.ManualExceute(dto);

					// Picking runs on the pick details that this chunk's allocation just produced.
					if (_toShippingStep >= OrderStatus.Picked)
					{
						pickProcessor.IgnoreStatus();
						if (orderList != null)
						{
							pickProcessor.SetProcessData(allocationProcessor.Detail, false, false, orderList.FirstOrDefault(f => f.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID));
						}
						else
						{
							pickProcessor.SetProcessData(allocationProcessor.Detail, true, true);
						}

						pickProcessor.ManualExceute(allocationProcessor.PickDetails);
					}

					// The result collects the PickDetails of every chunk in order.
					pickDetailList.AddRange(allocationProcessor.PickDetails);
				}
			}
			return pickDetailList;
		}

		/// <summary>
		/// Splits the inventory exactly as Confirm does, but only returns DTOs built from the
		/// distribution details and inventory rows; no processor runs.
		/// </summary>
		public List<ShippingPickDetailQueryDTO> ConfirmToPickDetals(List<vinventory> vinventoryList, List<shipping_order> orderList = null, List<shipping_order_detail> orderDetialList = null)
		{
			if (!_ruleService.IsRegisterSucceed)
			{
				throw new BusinessException(C.R("Inv_000078") + ":" + _distributeReleId);
			}
			if (vinventoryList == null || vinventoryList.Count == 0)
			{
				throw new BusinessException(C.R("Inv_000079"));
			}
			// The setting is read for the first inventory row's owner and is applied before the
			// amounts are calculated.
			var ownerqpchg = CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10151", vinventoryList[0].OWNER_ID);
			this._ruleService.SetDistributeByUom(ownerqpchg);
			this._distributeDetails = this._ruleService.CalcDistributeQty(vinventoryList.Sum(n => n.AVAILABLE_QTY.GetValueOrDefault()), _distributeDetails, "3");
			if (_distributeDetails != null)
			{
				_distributeDetails.RemoveAll(n => n.DISTRIBUTE_QTY <= 0);
			}
			CheckCanDistribute(_distributeDetails);
			_unity.Resolve<UnitOfWork<scmwmsContext>>();
            decimal waitingAllocatedQty = 0;
			var index = 0;
			vinventory vinventory = null;
			var detailList = new List<ShippingPickDetailQueryDTO>();
			foreach (var detail in _distributeDetails)
			{
				while (detail.DISTRIBUTE_QTY > 0)
				{
					if (waitingAllocatedQty == 0)
					{
						vinventory = vinventoryList[index++];
						waitingAllocatedQty = vinventory.AVAILABLE_QTY.GetValueOrDefault();
					}
					decimal allocatedQty = 0;
					if (waitingAllocatedQty > detail.DISTRIBUTE_QTY)
					{
						allocatedQty = detail.DISTRIBUTE_QTY;
						waitingAllocatedQty -= detail.DISTRIBUTE_QTY;
						detail.DISTRIBUTE_QTY = 0;
					}
					else
					{
						detail.DISTRIBUTE_QTY -= waitingAllocatedQty;
						allocatedQty = waitingAllocatedQty;
						waitingAllocatedQty = 0;
					}
					// Order fields here come from the distribution detail itself, not from a
					// loaded order line.
					detailList.Add(new ShippingPickDetailQueryDTO()
					{
						SHIPPING_ORDER_ID = detail.SHIPPING_ORDER_ID,
						ORDER_LINE_ID = detail.LINE_ID,
						ORDER_STATUS_SC = OrderStatus.New.ToString(),
						OWNER_ID = detail.OWNER_ID,
						SKU_ID = detail.SKU_ID,
						SKU_NAME = detail.SKU_NAME,
						ALLOCATED_QTY = allocatedQty,
						PACK_ID = detail.PACK_ID,
						PACK_QTY = detail.PACK_QTY,
						UOM_ID = detail.UOM_ID,
						EA_UOM_ID = detail.EA_UOM_ID,
						LOC = vinventory.LOC,
						LOT = vinventory.LOT,
						KEY_LOT = vinventory.KEY_LOT,
						LPN_ID = vinventory.LPN_ID,
						CASE_ID = vinventory.CASE_ID
					});
				}
			}
			// The error names the rule id and the first inventory row's SKU.
			if (detailList.Count == 0)
			{
				throw new BusinessException(StringExtensions.FormatStr(C.R("InvDistributeService_00001"), _distributeReleId, vinventoryList[0].SKU_ID));
			}
			return detailList;
		}

		/// <summary>
		/// 计算分配明细
		/// </summary>
		/// <param name="totalQty"></param>
		public void CalcDistributeQty(decimal totalQty)
		{
			// Recalculates the distribution amounts for a given total, using the same registration
			// check as the confirm methods.
			if (!_ruleService.IsRegisterSucceed)
			{
				throw new BusinessException(C.R("Inv_000078") + ":" + _distributeReleId);
			}
			_distributeDetails = _ruleService.CalcDistributeQty(totalQty, _distributeDetails, "3");
		}

		/// <summary>
		/// 记录分配明细记录UDF(明细UDF,不是分配单的UDF)
		/// </summary>
		/// <param name="udfNum"></param>
		public void RecordDistributeQtyToUdf(int udfNum, StringBuilder execsql = null)
		{
			var unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
			CheckCanDistribute(_distributeDetails);			
			// Example: udfNum 2 writes column SOD_UDF2.
			var shippingUdfField = "SOD_UDF" + udfNum;
			_distributeDetails.ForEach(f =>
			{
				// Each detail updates its SHIPPING_DETAIL_UDF row, keyed by order id and line id,
				// with DISTRIBUTE_QTY rounded to 6 decimals; execsql is handed through to the
				// helper.
				CommonMethod.ExecuteUpdateSqlCommand(unitofWork, "SHIPPING_DETAIL_UDF"
					, new Dictionary<string, object> { { shippingUdfField, Math.Round(f.DISTRIBUTE_QTY, 6) } }
				, new Dictionary<string, object>{
						{"SHIPPING_ORDER_ID", f.SHIPPING_ORDER_ID},
						{"LINE_ID", f.LINE_ID}
					}, execsql);
			});
		}

		/// <summary>
		/// 获取单品箱规
		/// </summary>
		/// <returns></returns>
		public decimal GetPackQty()
		{
			// Returns 1 when there are no details.
			if (_distributeDetails == null || _distributeDetails.Count == 0)
			{
				return 1;
			}
			// Only the first detail's owner, converted, and its SKU decide the pack.
			_skuPackService.SetData(CommonMethod.ConvertSkuOwner(_distributeDetails.First().OWNER_ID, _unity), _distributeDetails.First().SKU_ID);
			// Case pack is preferred and the EA pack is the fallback; PACK_QTY.Value throws if the
			// quantity is null.
			if (_skuPackService.CasePack == null)
			{
				return _skuPackService.EAPack.PACK_QTY.Value;
			}
			return _skuPackService.CasePack.PACK_QTY.Value;
		}

		/// <summary>
		/// Any null or empty list stops distribution with a BusinessException.
		/// </summary>
		private void CheckCanDistribute(List<DistributeDetailQueryDTO> details)
		{
			if (details == null || details.Count == 0)
			{
				throw new BusinessException(C.R("Processor_Distribute_000005"));
			}
		}
	}
}
