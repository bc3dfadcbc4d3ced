/*
 * Validates and prepares kit (BOM) based value-added-service orders, runs their allocation and
 * logs their confirm and cancel events. The BOM checks reject kits without components, without a
 * main component or whose main components are not serial-managed, and cap the requested kit
 * quantity by component stock. Batch allocation calls the per-order allocation for each id and
 * gathers every outcome, including failures, as SyncResult rows instead of throwing. Detail
 * filling reads the order held in the shared _vasOrder field, so that order must be loaded before
 * those helpers run.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ReportExp;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Filter;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EF;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.AdvanceShipResult;
using SCM.WMS7.PPM.BLL.Interfaces;
using SCM.WMS7.DTO.Delete;
using SCM.WMS7.DTO.ExcelImportVas;
using SCM.WMS7.DTO.Memory;
using SCM.WMS7.DTO.Other.HangFire;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.PrintLog;
using SCM.WMS7.DTO.PrintType;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.PPM.BLL.Interface;
using SCM.WMS7.Service.VAS;
using SCM.WMS7.Service.FTP;
using SCM.WMS7.Service.Services.Rt;
using Backgrounder.Core;
using Microsoft.Extensions.Configuration;
using Quantum.Framework.Configration;
using SCM.Contract.Common;
using SCM.WMS7.Service.Tools.HangFire;

namespace SCM.WMS7.Service
{
	public partial class VasOrderService
	{
		#region 校验

		/// <summary>
		/// Free stock per row is INV minus ALLOCATED, PICKED, HOLD, PUTAWAY and TAKEUP quantities;
		/// kits per component are floor(free / BOM_QTY) and the smallest wins. Example: A has 10
		/// free at 3 per kit giving 3, B has 5 free at 1 per kit giving 5, so at most 3 kits and
		/// qty 4 throws. The list must be non-empty, and its first row's owner is used for every
		/// component.
		/// </summary>
		private void CheckBomInvAvailable(List<bom_detail> bomDetailList, decimal qty)
		{
			var ownerId = bomDetailList.First().OWNER_ID;
			var skuIds = bomDetailList.Select(s => s.COMPONENT_SKU_ID).Distinct().ToList();
			var invList = _repo.GetByQuery<inv_lot_loc_lpn_case>(w =>
					w.OWNER_ID == ownerId
					&& skuIds.Contains(w.SKU_ID)
					&& (w.INV_QTY - w.ALLOCATED_QTY - w.PICKED_QTY - w.HOLD_QTY
					    - w.PUTAWAY_QTY) - w.TAKEUP_QTY > 0
				)
				.ToList();
			// Raised only when none of the components has any free stock; a single component with
			// no rows instead yields 0 kits below.
			if (invList == null || !invList.Any())
			{
				//可用库存不足
				throw new BusinessException(C.R("BillingContractService_Check16"));
			}
			var dic = new List<dynamic>();
			foreach (var item in bomDetailList)
			{
				// A component without stock rows sums to null, which becomes 0 kits.
				var canUseQty = Math.Floor((invList.Where(w => w.OWNER_ID == item.OWNER_ID && w.SKU_ID == item.COMPONENT_SKU_ID)
					.ToList().Sum(s => s.INV_QTY - s.ALLOCATED_QTY - s.PICKED_QTY - s.HOLD_QTY- s.PUTAWAY_QTY - s.TAKEUP_QTY)??0)/item.BOM_QTY);
				dic.Add(new {SKU_ID = item.COMPONENT_SKU_ID, QTY = canUseQty});
			}

			// The component giving the fewest kits limits the whole order.
			var sku = dic.OrderBy(o => o.QTY)
				.First();
			if (qty > sku.QTY)
			{
				// The message names that limiting SKU and the kit count it allows.
				throw new BusinessException(string.Format(C.R("BillingContractService_Check17"), sku.SKU_ID, sku.QTY), "ERROE_CONFIRM");
			}
		}


		/// <summary>
		/// Each key matching a property name of the detail DTO is written as a string; keys without
		/// a matching property are ignored.
		/// </summary>
		private void SetVasOrderDetailDefaultLot(VasOrderDetailEditDTO orderDetailDto,
			Dictionary<string, string> defaultLotDic)
		{
			// With no defaults the detail is left untouched.
			if (defaultLotDic == null || defaultLotDic.Count <= 0)
			{
				return;
			}

			var properties = typeof(VasOrderDetailEditDTO).GetProperties();
			foreach (var item in properties)
			{
				if (defaultLotDic.ContainsKey(item.Name))
				{
					item.SetValue(orderDetailDto, defaultLotDic[item.Name]);
				}
			}
		}


		/// <summary>
		/// Order-level ids come from _vasOrder, so it must already be loaded. The quantity scales
		/// with the kit count, e.g. 2 per kit times 5 kits gives 10.
		/// </summary>
		protected void SetVasDetailByBom(bom_detail bom, decimal vasQty, VasOrderDetailEditDTO orderDetailDto)
		{
			orderDetailDto.VAS_ORDER_ID = _vasOrder.VAS_ORDER_ID;
			orderDetailDto.WH_ID = _vasOrder.WH_ID;
			orderDetailDto.OWNER_ID = _vasOrder.OWNER_ID;
			orderDetailDto.SKU_OWNER_ID = _vasOrder.SKU_OWNER_ID;
			orderDetailDto.SKU_ID = bom.COMPONENT_SKU_ID;
			orderDetailDto.SKU_NAME = bom.COMPONENT_SKU_NAME;
			orderDetailDto.VAS_QTY = bom.BOM_QTY * vasQty;
		}

		/// <summary>
		/// Rejects an empty BOM, a BOM whose rows are all non-main, and any main component whose
		/// SKU rule is missing or not serial-managed.
		/// </summary>
		private void CheckBom(List<bom_detail> bomDetailList, List<sku_rule> skuRuleList)
		{
			if (bomDetailList == null || !bomDetailList.Any())
			{
				//BOM不存在 
				throw new BusinessException(C.R("VAS_000367"));
			}

			if (bomDetailList.All(p => p.IS_MAIN_CONPONENT == "N"))
			{
				//主物料不存在 
				throw new BusinessException(C.R("VAS_000368"));
			}

			var mainBom = bomDetailList.Where(p => p.IS_MAIN_CONPONENT == "Y").ToList();
			foreach (var bom in mainBom)
			{
				var skuRule = skuRuleList.FirstOrDefault(p =>
					p.OWNER_ID == bom.OWNER_ID && p.SKU_ID == bom.COMPONENT_SKU_ID);
				// A main component with no SKU rule is rejected the same way as one with IS_SERIAL
				// "N".
				if (skuRule == null || skuRule.IS_SERIAL == "N")
				{
					//主物料需为串号管理 
					throw new BusinessException(C.R("VAS_000369"));
				}
			}
		}

		#endregion

		/// <summary>
		/// 批量自动分配
		/// </summary>
		/// <param name="vasOrderIdList"></param>
		/// <param name="wh"></param>
		/// <returns></returns>
		public List<SyncResult> BatchAutoAllocate(List<string> vasOrderIdList, WHConfigQueryDTO wh = null)
		{
			var result = new List<SyncResult>();
			// Results keep the input order; each order's failure is caught inside Allocate, so
			// later orders still run.
			foreach (var v in vasOrderIdList)
			{
				result.AddRange(Allocate(v, wh));
			}

			return result;
		}


		#region 分配核心代码
		/// <summary>
		/// 4. 订单分配
		/// </summary>
		/// <returns></returns>
		private List<SyncResult> Allocate(string vasOrderId, WHConfigQueryDTO wh = null)
		{
			//1.获取增值服务订单
			var syncResult = new List<SyncResult>();
			try
			{
				// The loaded order supplies the id and type recorded when results are saved.
				var order = GetVasOrderById(vasOrderId);
				//2.校验单据状态
				Init(vasOrderId);
				// Init runs first because the status check and the argument-less stock-up check
				// follow it.
				CheckVasOrderStatus(vasOrderId, VasStatus.Allocated);
				//3.校验是否存在预出库任务，如果存在则不能继续操作。
				CheckExistStockup();
				//4.分配
				var result = AutoAllocateCommon(vasOrderId,null,wh);
				syncResult.AddRange(result);
				//提交
				string commitResult;
				// Commit reports a failure through commitResult instead of throwing, so it is
				// checked below.
				Commit(() =>
				{
					ServiceHelper.GetService<ISyncService>().SaveResult(syncResult, "INTERFACE_ADVANCE_SHIP_ALLOCATE", "EXTERNAL_SYSTEM_ADVANCE_SHIP_ALLOCATE", "productPlatform", BllLogType.Enum.WmsInterface.ExternalSystem.Yes, order.VAS_ORDER_ID, order.VAS_TYPE);
				}, out commitResult);
				//提交错误处理
				if (!string.IsNullOrEmpty(commitResult))
				{
					syncResult.Add(new SyncResult() { DATA_ID = vasOrderId, IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + (commitResult) });
				}
			}
			catch (Exception ex)
			{
				// Any exception adds one failed row; rows already returned by AutoAllocateCommon
				// stay in the list.
				syncResult.Add(new SyncResult() { DATA_ID = vasOrderId, IS_OK = "N", ERROR_MSG = C.R("VAS_000277") + ":" + (ex.Message) });
			}

			return syncResult;
		}
		#endregion

		#region 发送流程消息
		/// <summary>
		/// User, session and the serialized order are taken before ScopedTask.Run and passed into
		/// the background event-log call.
		/// </summary>
		private void SendVasFinishMessage()
		{
			var user = UserContext.GetLoginUser();
			var userssid = UserContext.GetUserSessionID();
			var data = Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(WmsAutoMapper.Mapper.Map<VasOrderEditDTO>(VasOrder), false);
			ScopedTask.Run(taskUnity =>
			{
				MessageTool.SaveEventLog("WMS", C.R("增值服务确认"), data, user, userssid, null, null, null, null, CommonMethod.GetWh(taskUnity), false, false);
			});
		}
		#endregion

		#region 发送流程消息
		/// <summary>
		/// Same as the confirm message but logged under the cancel event name.
		/// </summary>
		private void SendVasCancelFinishMessage()
		{
			var user = UserContext.GetLoginUser();
			var userssid = UserContext.GetUserSessionID();
			var data = Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(WmsAutoMapper.Mapper.Map<VasOrderEditDTO>(VasOrder), false);
			ScopedTask.Run(taskUnity =>
			{
				MessageTool.SaveEventLog("WMS", C.R("增值服务取消"), data, user, userssid, null, null, null, null, CommonMethod.GetWh(taskUnity), false, false);
			});
		}
		#endregion

		public List<VasOrderQueryDTO> GetVasOrderList(List<string> ownerid, List<string> vasClassType,DateTime createdDate,int number)
		{
			// Returns at most number orders created strictly after createdDate whose owner and
			// class type are in the given lists and whose status is New or PartAllocated.
			var result = _repo.GetByQuery<vas_order>(n => n.CREATED_DATE > createdDate && ownerid.Contains(n.OWNER_ID) && vasClassType.Contains(n.VAS_CLASS_TYPE) && (n.VAS_STATUS_SC == VasStatus.New || n.VAS_STATUS_SC == VasStatus.PartAllocated)).Take(number).ToList();
			if (result == null)
			{
				throw new BusinessException(C.R("VAS_000265"));
			}

			return WmsAutoMapper.Mapper.Map<List<vas_order>, List<VasOrderQueryDTO>>(result);
		}

		/// <summary>
		/// The BOM component rows of the kit SKU skuId of the owner ownerId.
		/// </summary>
		private List<bom_detail> GetBomDetailList(string ownerId, string skuId)
		{
			return _repo.GetByQuery<bom_detail>(b => b.OWNER_ID == ownerId && b.SKU_ID == skuId);
		}

		/// <summary>
		/// The SKU rules of the owner's SKUs skuIds.
		/// </summary>
		private List<sku_rule> GetSkuRuleList(string ownerId, List<string> skuIds)
		{
			// An empty skuIds list matches no rules.
			return _repo.GetByQuery<sku_rule>(r => r.OWNER_ID == ownerId && skuIds.Contains(r.SKU_ID));
		}
	}
}
