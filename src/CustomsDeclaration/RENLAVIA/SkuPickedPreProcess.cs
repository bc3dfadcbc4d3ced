/*
 * Handles picking more of a SKU than was allocated on a shipping order line. Given pick ids and a
 * picked quantity, it works out the excess over the allocated total and allocates that excess from
 * inventory. Exceute registers the order in the cached related data, reads the pick rows and the
 * order line and lot of the first pick, validates them and computes the excess. When there is an
 * excess, inventory from GetInvs must cover it. That inventory is matched into new pick detail
 * DTOs marked in PICK_UDF4 and handed to the order-level allocation processor, whose PickDetails
 * are returned.
 */
using Dapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using System;
using System.Collections.Generic;
using System.Linq;
using Target.LocalTransferData.Service;
using Target.LocalTransferData.Service.Common;


using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.CustomsDeclaration.RENLAVIA
{
	public partial class SkuPickedPreProcess : ShippingOrderAppService
	{
		private Common.Processor.OrderProcessor.AllocationProcessor allocationProc;
		private Common.Processor.AllocationProcessor detailProcessor;
		private CrudRepositoryBase repo;
		private IWmsWorkContext unity;
		private CacheShippingOrderRelatedData shippingRelatedData;
		private UnitOfWork<Model.Models.scmwmsContext> unitofWork;
		private string skuId;
		private string orderId;
		private List<string> pickIds;
		private UDFSettingDTO udfSetting;
		private decimal pickedQty;
		private List<shipping_pick_detail> pickdetails;
		private shipping_order_detail detail;
		private lot_attribute lot;
		private decimal exPickQty;

		/// <summary>
		/// Only stores the arguments; Exceute reads them, so Init must come first.
		/// </summary>
		public void Init(string orderId, string skuId,List<String> pickIds, decimal pickedQty, UDFSettingDTO udfSetting)
		{
			this.orderId = orderId;
			this.skuId = skuId;
			this.pickIds = pickIds;
			this.pickedQty = pickedQty;
			this.udfSetting = udfSetting;
		}

		public List<shipping_pick_detail> Exceute()
		{
			SetRelationData();
			Validation();
			return Process();

		}

		private List<shipping_pick_detail> Process()
		{
			// The excess is the picked quantity beyond the allocated total, floored at zero, with
			// null allocations counted as 0. Picked 12 against allocations 5 and 4 gives 3, while
			// picked 8 gives 0.
			this.exPickQty = pickedQty - pickdetails.Sum(a => a.ALLOCATED_QTY ?? 0) > 0 ? pickedQty - pickdetails.Sum(a => a.ALLOCATED_QTY ?? 0) : 0;
			// With no excess nothing is allocated, and an empty list is returned instead of the
			// processor's PickDetails.
			if (this.exPickQty == 0)
			{
				return new List<shipping_pick_detail>();
			}
			var invs = GetInvs();
			CheckInvQty(invs);
			// 生成拣货明细
			var data = GetProcessData(invs);

			// 初始化拣货参数
			var options = InitOptions();
			// These are set after InitOptions, so they override whatever it returned for these
			// flags.
			options.IsCheckOrderStatus = false;
			options.IsUpdateOrderDetail = true;
			options.IsNotReloadDetail = true;
			options.ProhibitUpdateOrder = true;
			options.IsExecuteDetailTimestamp = true;
			// 填充参数，并将分配数据传入拣货处理器中
			InitProcess(allocationProc, options);
			// The generated pick lines are handed over before Exceute, which is run for the whole
			// order id.
			allocationProc.SetProcessData(data);
			allocationProc.Exceute(orderId);

			return allocationProc.PickDetails;
		}
		public List<ShippingPickDetailQueryDTO> GetProcessData(List<vinventory> invs)
		{
			return GenerateShippingPickDetails(detail, invs, exPickQty);
		}
		private void SetRelationData()
		{
			shippingRelatedData.Register(orderId);
			pickdetails = shippingRelatedData.GetPicks(q => pickIds.Contains(q.PICK_ID));
			// Only the first pick row supplies the order line and lot, so all given picks are
			// treated as one line and lot; with no rows the line id falls back to 0.
			var orderLineId = pickdetails.FirstOrDefault()?.ORDER_LINE_ID;
			var lotString = pickdetails.FirstOrDefault()?.LOT;
			detail = shippingRelatedData.GetDetail(orderLineId.GetValueOrDefault());
			lot = repo.Get<lot_attribute>(n => n.LOT == lotString);
		}
		private void Validation()
		{
			CheckPickDetail();
			CheckDetail();
			CheckPickStatus();
		}

		private void CheckDetail()
		{
			if (detail == null)
			{
				throw new BusinessException("出库明细不存在或已删除");

			}
		}

		private void CheckPickDetail()
		{
			// Only null is rejected here; an empty pick list is not.
			if (pickdetails == null)
			{
				throw new BusinessException("分配明细不存在或已删除");
			}

		}

		private void CheckPickStatus()
		{
			// A null ALLOCATED_QTY does not equal 0, so such rows pass this check while Process
			// counts them as 0.
			if (pickdetails.Any(x => x.ALLOCATED_QTY == 0))
			{
				throw new BusinessException("分配明细没有待拣货数量");
			}
		}

		private void CheckInvQty(List<vinventory> invs)
		{
			// The total AVAILABLE_QTY across the rows must reach the excess; an exact match
			// passes.
			if (invs.Sum(x => x.AVAILABLE_QTY) < exPickQty)
			{
				throw new BusinessException("拣货量大于库存可用量");
			}
		}

		public List<ShippingPickDetailQueryDTO> GenerateShippingPickDetails(shipping_order_detail detail, List<vinventory> inventory, decimal allocatedQty)
		{
			var pickDetails = new List<ShippingPickDetailQueryDTO>();
			// A non-positive quantity returns an empty list without touching detailProcessor.
			if (allocatedQty <= 0)
			{
				return pickDetails;
			}

			detailProcessor.SetProcessData(detail, true, true, null, true);
			// allocatedQty is this method's own parameter, so changes that MatchInventory makes
			// through ref do not alter the exPickQty field.
			pickDetails.AddRange(detailProcessor.MatchInventory(inventory, ref allocatedQty, null, null, false, null));
			pickDetails.ForEach(a =>
			{
				// Every line produced here gets the same fixed PICK_UDF4 value.
				a.PICK_UDF4 = "超分";
			});
			return pickDetails;
		}
	}
}
