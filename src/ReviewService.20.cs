/*
 * Handles outbound order steps around review: it checks whether a batch of shipping orders can be
 * reviewed together, lists a SKU's barcodes, raises or lowers FB_QTY on order detail lines, marks
 * a receipt's UDF for sowing-wall tally, reads packing and print records, and swaps a virtual
 * waybill number for a real one. Most methods read and write through the shared _repo.
 * SowingWallTally commits through _unitOfWork, while the waybill swap commits through
 * _punitOfWork. The _isUpdateExternalPackingId flag is held as instance state and set only through
 * its setter.
 */
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.WebApi.Review;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Repository.IRepositories;
using SCM.WMS7.DTO.WebApi.Common;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.InterfaceValidate;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Outbound;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.WebApi;
using Quantum.FrameWorkCore.EFEx.Interfaces;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.LogModel;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.IService.Cloud;
using Autofac;
using SCM.WMS7.DTO.Dto;
using Quantum.FrameWorkCore.ExceptionEx;
using System.Linq.Expressions;
using SCM.WMS7.DTO.ViewModel;
using SCM.WMS7.DTO.WebApi.Api;
using SCM.WMS7.Service.Tools.TallyBasic;
using Quantum.FrameWorkCore.EFEx.Transactions;
using IWorkContext = Quantum.Framework.IWmsWorkContext;
using SCM.WMS7.Model.Core;
using System.Data.Common;
using Quantum.FrameWorkCore.Logging;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Service.Tools.DistrictTask;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Tools.District;
using SCM.WMS7.DTO.Background;
using SCM.WMS7.LogManage.DTO.Sys;

namespace SCM.WMS7.Service
{
	public partial class ReviewService : BaseService, IReviewService
	{
		/// <summary>
		/// 检测是否允许批量复核
		/// </summary>
		/// <param name="shippingOrderIds"></param>
		private void CheckBatchReview(List<string> shippingOrderIds)
		{
			var entities = new List<string>();
			// A null or empty list is rejected before any query runs; after that the three checks
			// run in order and the first one that fails throws.
			if (shippingOrderIds == null || !shippingOrderIds.Any())
			{
				throw new BusinessException($"Outbound_001207".R());//交接单不能为空
			}


			//校验捡货步骤
			entities = _repo.GetByQuery<shipping_process_list>(x => shippingOrderIds.Contains(x.ORDER_ID)).GroupBy(x => { return x.ORDER_ID; })
				.Where(x => !x.ToList().Exists(m => m.EXECUTE_OPSTEP_SC == OrderOptionStep.Review)).Select(x => x.Key).ToList();

			// An order counts here when it has process rows but none at the Review step; an order
			// with no process rows forms no group and passes.
			if (entities.Any())
			{
				throw new BusinessException(string.Format($"Outbound_001208".R(), string.Join(",", entities)));//操作步骤上没有进入复核步骤
			}


			//校验订单状态
			var status = new List<int>() { OrderStatus.Picked, OrderStatus.PartPicked, OrderStatus.PartReviewed, OrderStatus.PartHands, OrderStatus.PartShipped };
			// Orders outside the allowed statuses are reported, but ids with no shipping_order row
			// are simply absent from the result and pass.
			entities = _repo.GetByQuery<shipping_order>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID)).Where(x => !status.Contains(x.ORDER_STATUS_SC)).Select(x => x.SHIPPING_ORDER_ID).ToList();
			if (entities.Any())
			{
				throw new BusinessException(string.Format($"Outbound_001209".R(), string.Join(",", entities)));//订单状态异常
			}


			//校验拣货数
			entities = _repo.GetByQuery<shipping_pick_detail>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID)).GroupBy(x => { return x.SHIPPING_ORDER_ID; })
				.Where(x => x.ToList().Sum(m => m.REVIEWED_QTY.GetValueOrDefault()) < x.ToList().Sum(m => m.PICKED_QTY.GetValueOrDefault())).Select(x => x.Key).ToList();

			// Quantities are summed per order with null read as 0, e.g. picked 6+4=10 and reviewed
			// 8 reports the order. Orders without pick rows pass.
			if (entities.Any())
			{
				throw new BusinessException(string.Format($"Outbound_001210".R(), string.Join(",", entities)));//订单复核量小于拣货量
			}
		}

		/// <summary>
		/// 按筛选条件搜索获取获取运单
		/// </summary>
		/// <param name="search"></param>
		/// <returns></returns>
		public List<SCM.WMS7.DTO.Edit.CarrierWayBillEditDTO> SearchCarrierWayBill(SearchParameters search)
		{
			// Fetches one page of waybills by the search parameters and maps the list to edit
			// DTOs.
			return WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.carrier_waybill>, List<SCM.WMS7.DTO.Edit.CarrierWayBillEditDTO>>(_repo.GetByPage<SCM.WMS7.Model.Models.carrier_waybill>(search).ToList());
		}

		/// <summary>
		/// 获取同一货主下多条码列表
		/// </summary>
		/// <param name="skuOwnerIds"></param>
		/// <param name="skuBarCode"></param>
		/// <returns></returns>
		public List<string> GetSkuBarCodeList(string skuOwnerIds, string skuBarCode)
		{
			IWorkContext workContext = UnityTool.GetUnityContainer();
			// Both lookups filter on the same owner and SKU id, with skuBarCode matched against
			// SKU_ID.
			var skuudfList = _repo.GetByQuery<sku_udf>(q => q.SKU_ID == skuBarCode && q.OWNER_ID == skuOwnerIds);
			var skuBarcodeList = workContext.CR(_skuBarcodeListCrud).GetByQuery(q => q.OWNER_ID == skuOwnerIds && q.SKU_ID == skuBarCode).ToList();
			List<string> slist = new List<string>();
			// The barcode-table entries come first, then SKU_UDF5 of the first sku_udf row if
			// non-empty; duplicates are not removed.
			if (skuBarcodeList.Count > 0)
			{
				slist.AddRange(skuBarcodeList.Select(d => d.BARCODE).ToList());
			}
			if (skuudfList != null && skuudfList.Count > 0 && !string.IsNullOrEmpty(skuudfList.FirstOrDefault().SKU_UDF5))
			{
				slist.Add(skuudfList.FirstOrDefault().SKU_UDF5);
			}
			return slist;
		}

		/// <summary>
		/// 修改订单明细的FB_QTY
		/// </summary>
		/// <param name="orderID"></param>
		/// <param name="SkuID"></param>
		/// <param name="fbQty"></param>
		/// <returns></returns>
		public string UpdateShippingOrderDetailFBQTY(string orderID, string SkuID, decimal fbQty, bool isCancle = false)
		{
			IWorkContext workContext = UnityTool.GetUnityContainer();
			// Loads every detail line of the order for this SKU.
			var fbModhel = _repo.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == orderID && q.SKU_ID == SkuID);
			if (!isCancle)
			{
				foreach (var fb in fbModhel)
				{
					fb.FB_QTY = fb.FB_QTY ?? 0;
					if (fb.FB_QTY < fb.PICKED_QTY)
					{
						fb.FB_QTY = (fb.FB_QTY + fbQty);
						fb.UPDATED_DATE = DateTime.Now;
						fb.UPDATED_BY = LoginUser.UserName;
						_repo.Update(fb);
						break;
					}
				}
			}
			else
			{
				//在做亏仓时，FB_QTY=0之后，不允许修改库存数，因为操作之后会导致库存数据不对
				//但撤销交接时悲剧了,因为之前已经把FB_QTY改成0了，需要单独重新判断
				fbModhel = fbModhel.FindAll(q => q.FB_QTY!=null && q.FB_QTY >= 0);
				foreach (var fb in fbModhel)
				{
					// Stops once the whole amount has been taken off.
					if(fbQty==0)
					{
						break;
					}
					if (fb.FB_QTY > fbQty)
					{
						fb.FB_QTY = fb.FB_QTY - fbQty;
						fbQty = 0;
						fb.UPDATED_DATE = DateTime.Now;
						fb.UPDATED_BY = LoginUser.UserName;
						_repo.Update(fb);
					}
					else
					{
						fbQty = fbQty - fb.FB_QTY.Value;
						fb.FB_QTY = 0;
						fb.UPDATED_DATE = DateTime.Now;
						fb.UPDATED_BY = LoginUser.UserName;
						_repo.Update(fb);
					}
				}
			}
			// Returns the localized success text in both branches and never calls Commit itself.
			return $"操作成功".R();
		} 
		/// <summary>
		/// 获取分播墙理货单数据
		/// </summary>
		/// <param name="receiptId"></param>
		/// <returns></returns>
		public SyncResult SowingWallTally(string receiptId)
		{
			// The result starts as a failure carrying the receipt id and becomes "Y" only after
			// the commit succeeds.
			SyncResult result = new SyncResult()
			{
				IS_OK = "N",
				DATA_ID = receiptId
			};
			try
			{
				var receiptModel = _repo.Get<receipt>(p => p.RECEIPT_ID == receiptId);
				// A missing receipt throws here; the catch turns it into ERROR_MSG instead of
				// rethrowing.
				CheckRecieptExists(receiptModel);
				var receiptUdfModel = _repo.Get<receipt_udf>(p => p.RECEIPT_ID == receiptId);
				receiptUdfModel.R_UDF3 = "Y";
				AutoFillModelData(receiptUdfModel);
				_repo.Update(receiptUdfModel);
				_unitOfWork.Commit();
				result.IS_OK = "Y";
			}
			catch (Exception e)
			{
				// Any exception, including one from the commit, is reported through the result
				// rather than thrown to the caller.
				result.ERROR_MSG = e.Message;
			}
			return result;
		}
		private void CheckRecieptExists(Model.Models.receipt receiptModel)
		{
			if (receiptModel == null)
			{
				throw new BusinessException("Outbound_001211".R());
			}
		}
		/// <summary>
		/// 根据订单号获取装箱单信息
		/// </summary>
		/// <param name="orderId"></param>
		/// <returns></returns>
		public shipping_packing GetShippingPackingByOrderId(string orderId)
		{
			return _repo.Get<shipping_packing>(p => p.SHIPPING_ORDER_ID == orderId);
		}

		/// <summary>
		/// 根据装箱单id查询打印记录
		/// </summary>
		/// <param name="packingOrderId"></param>
		/// <returns></returns>
		public List<print_record_history> GetShppingPackingPrintRecord(string packingOrderId)
		{
			// Only print history rows of type PACKING_ORDER for this packing id are returned.
			return _repo.GetByQuery<print_record_history>(p => p.PRINT_ORDER_ID == packingOrderId && p.PRINT_ORDER_TYPE == "PACKING_ORDER");
		}
		private bool _isUpdateExternalPackingId;
		/// <summary>
		/// Stores the flag on the service instance, so it stays in effect for later calls on the
		/// same instance.
		/// </summary>
		public void SetIsUpdateExternalPackingId(bool isUpdateExternalPackingId)
		{
			_isUpdateExternalPackingId = isUpdateExternalPackingId;
		}
		/// <summary>
		/// 更新虚拟运单到真实单号
		/// </summary>
		/// <param name="packingId"></param>
		/// <param name="cartonNo"></param>
		/// <param name="wayBillNo"></param>
		/// <param name="shippingOrderId"></param>
		/// <param name="udfDto">自定义属性值</param>
		public void UpdateVirtualNoToRealWaybillNo(string packingId, string cartonNo, string wayBillNo, string shippingOrderId = "", UDFSettingDTO udfDto = null, WHConfigQueryDTO wh = null)
		{
			var shippingOrderModel = _repo.Get<shipping_order>(p => p.SHIPPING_ORDER_ID == shippingOrderId);
			// All three records are checked for existence before anything is changed, so a missing
			// one aborts without partial edits.
			shippingOrderModel.CheckExists();
			var shippingPackingModel = _repo.Get<shipping_packing>(p => p.SHIPPING_PACKING_ID == packingId);
			shippingPackingModel.CheckExists(Tips.BuildIdNotExist);
			var shippingPackingDetailModel = _repo.Get<shipping_packing_detail>(p => p.SHIPPING_PACKING_ID == packingId && p.CARTON_NO == cartonNo);
			shippingPackingDetailModel.CheckExists(Tips.CartonNoNotExist);
			// The old number is captured before overwriting, because it is needed both for the
			// Replace calls and for SPD_UDF8.
			var oldWaybillNo = shippingPackingDetailModel.WAYBILL_NO;
			if (!string.IsNullOrEmpty(shippingOrderModel.WAYBILL_NO))
			{
				// Replace swaps every occurrence inside the field, e.g. "A1,V9" becomes "A1,R5"
				// when V9 is replaced by R5.
				shippingOrderModel.WAYBILL_NO = shippingOrderModel.WAYBILL_NO.Replace(oldWaybillNo, wayBillNo);
				AutoFillModelData(shippingOrderModel);
				_repo.Update(shippingOrderModel);
			}
			if (!string.IsNullOrEmpty(shippingPackingModel.WAYBILL_NO))
			{
				shippingPackingModel.WAYBILL_NO = shippingPackingModel.WAYBILL_NO.Replace(oldWaybillNo, wayBillNo);
				AutoFillModelData(shippingPackingModel);
			}
			if (udfDto != null)
			{
				// Copies the UDF values onto the carton detail using the "SPD_" field prefix.
				SCM.WMS7.DTO.AutoMapper.Extend(shippingPackingDetailModel, udfDto, "SPD_");
			}
			// Assigned after the UDF copy, so SPD_UDF8 ends up holding the old waybill number
			// whatever udfDto carried.
			shippingPackingDetailModel.SPD_UDF8 = oldWaybillNo;
			shippingPackingDetailModel.WAYBILL_NO = wayBillNo;
			AutoFillModelData(shippingPackingDetailModel);
			// All pending changes to order, packing and carton detail are committed together here.
			_punitOfWork.Commit();

		}
	}
}
