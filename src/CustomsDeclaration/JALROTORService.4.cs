/*
 * Builds outbound order detail lines from available inventory rows and supplies lookup data for
 * screens: active owners with a default flag, the detail rows of one order, and a paged report of
 * orders that had stockup activity in the last 90 days. CreateShippingOrderDetail first loads the
 * owner's SKUs and SKU rules into the owner cache and registers packs, then reads SKU, pack and
 * rule data back from that cache and the pack service for each line. It returns three entity lists
 * per input row and does not write them to the repository itself. BuildReceiptInfo copies a
 * shipping order and its detail rows into a receipt DTO for a target warehouse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using SCM.WMS7.Common;
using SCM.WMS7.Common.Core;
using SCM.WMS7.DTO.Adjust;
using SCM.WMS7.DTO.Control.ContainerControl;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.View.ReportEngine;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.AccessTrace;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.File_IO;
using SCM.WMS7.Service.Common.IService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.ReportEngine.IService;
using SCM.WMS7.Service.ReportEngine.Service;
using SCM.WMS7.Service.WMS.Adjust;
using SCM.WMS7.Message.Common;
using WmsApplication = Quantum.Applications.Applications;
using SCM.WMS7.Message.ESB;
using SCM.WMS7.Message.VMS;
using Quantum.FrameWorkCore.BaseClass.Models;
using Quantum.FrameWorkCore.ConvertValue;
using Quantum.FrameWorkCore.Utilities;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Common.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EasyReplenish;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.BulkExtens;
using SCM.WMS7.Service.WMS.AutoReceive;


namespace SCM.WMS7.Service.CustomsDeclaration
{
	public partial class JALROTORService : BaseService, IAppService
	{
		/// <summary>
		/// Returns detail, lot and UDF entities for the given order, one of each per inventory row.
		/// Any inactive or unknown SKU, or a missing pack or unit, throws and stops the whole
		/// batch, so no partial result is returned.
		/// </summary>
		public AllShippingOrderDetails CreateShippingOrderDetail(ShippingOrderEditDTO shippingorderEditDTO, List<vinventory> invavInfos,string scanType)
		{
			CacheOwnerInfo cacheOwnerInfo = _unity.Resolve<CacheOwnerInfo>();
			BaseService baseService = _unity.Resolve<BaseService>();
			ISkuPackService skuPackService = _unity.Resolve<ISkuPackService>();
			List<ShippingOrderDetailEditDTO> toAddSoDetails = new List<ShippingOrderDetailEditDTO>();
			var allSoDetails = new AllShippingOrderDetails();

			foreach (vinventory invavInfo in invavInfos)
			{
				ShippingOrderDetailEditDTO sodetailDTO = new ShippingOrderDetailEditDTO();
				sodetailDTO.SHIPPING_ORDER_ID = shippingorderEditDTO.SHIPPING_ORDER_ID;
				sodetailDTO.OWNER_ID = shippingorderEditDTO.OWNER_ID;
				sodetailDTO.SKU_OWNER_ID = shippingorderEditDTO.OWNER_ID;
				// Every generated line starts with status code "10".
				sodetailDTO.ORDER_STATUS_SC = "10";
				sodetailDTO.SKU_ID = invavInfo.SKU_ID;
				sodetailDTO.LPN_ID = invavInfo.LPN_ID;
				sodetailDTO.CASE_ID = invavInfo.CASE_ID;
				// The available quantity is taken as-is here and converted to EA further down by
				// multiplying it by the pack ratio.
				sodetailDTO.ORDER_QTY = invavInfo.AVAILABLE_QTY;

				toAddSoDetails.Add(sodetailDTO);
			}

			var skuIds = invavInfos.Select(a => a.SKU_ID).ToList();
			// The cache must be filled before the loop below, because the loop reads SKUs and SKU
			// rules only through GetSku and GetSkuRule.
			cacheOwnerInfo.AddSkus(shippingorderEditDTO.OWNER_ID, skuIds.ToArray());
			cacheOwnerInfo.AddSkuRules(shippingorderEditDTO.OWNER_ID, skuIds.ToArray());
			skuPackService.Register2(toAddSoDetails.Where(w => !string.IsNullOrEmpty(w.PACK_ID)).Select(s => s.PACK_ID).Distinct().ToList());

			//生成订单明细数据
			List<shipping_order_detail> shippingOrderDetailListToAdd = new List<shipping_order_detail>();
			List<shipping_detail_lot> so_detail_lotListToAdd = new List<shipping_detail_lot>();
			var t9 = _repo.GetByQuery<shipping_order_detail>(p => p.SHIPPING_ORDER_ID == shippingorderEditDTO.SHIPPING_ORDER_ID);
			var des = t9.OrderByDescending(a => a.LINE_ID).FirstOrDefault();

			//明细项序号
			int itemNo = 1;
			if (des != null)
				itemNo = (int)des.LINE_ID + 1;

			List<shipping_detail_udf> detailUdfListToAdd = new List<shipping_detail_udf>();

			foreach (ShippingOrderDetailEditDTO dto in toAddSoDetails)
			{
				// Only lines still at LINE_ID 0 take the next number, so a preset LINE_ID is kept.
				if (dto.LINE_ID == 0) dto.LINE_ID = itemNo++;

				var entity = new shipping_order_detail();
				var sku = cacheOwnerInfo.GetSku(shippingorderEditDTO.OWNER_ID, dto.SKU_ID);
				if (sku != null)
				{
					// A SKU marked "N" is rejected. A SKU the cache cannot find is rejected in the
					// else branch.
					if (sku.IS_ACTIVE == "N")
					{
						throw new BusinessException(dto.SKU_ID + C.R("货品未启用"));
					}
				}
				else
				{
					throw new BusinessException(dto.SKU_ID + C.R("货品不存在"));
				}
				//获取uom
				dto.SKU_NAME = sku.SKU_NAME;
				dto.PACK_ID = sku.PACK_ID;
				if (string.IsNullOrEmpty(dto.PACK_ID))
				{
					throw new BusinessException(dto.PACK_ID + C.R("包装不存在"));
				}
				// Init must run before HasPack and EAPack are read, because those reflect the pack
				// that was last initialised.
				skuPackService.Init(dto.PACK_ID);
				if (!skuPackService.HasPack)
				{
					throw new BusinessException(dto.PACK_ID + C.R("包装不存在"));
				}
				if (skuPackService.EAPack == null)
				{
					throw new BusinessException(C.R("包装单位不存在"));
				}
				string uomId = skuPackService.EAPack.UOM_ID;

				sku_rule sRule = cacheOwnerInfo.GetSkuRule(dto.SKU_OWNER_ID, dto.SKU_ID);
				dto.ROTATION_RULE_ID = sRule.ROTATION_RULE_ID;
				dto.PREALLOCATE_RULE_ID = sRule.PREALLOCATE_RULE_ID;
				dto.ALLOCATE_RULE_ID = sRule.ALLOCATE_RULE_ID;

				// Both the base unit and the order unit are set to the pack's EA unit, so the
				// ratio looked up below belongs to that EA unit.
				dto.EA_UOM_ID = uomId;
				dto.UOM_ID = uomId;



				//UOM的包装比率 有可能不是EA 要做转换才行
				var uomInfo = skuPackService.GetPackByUom(dto.UOM_ID);
				if (uomInfo == null)
				{
					throw new Exception(C.R("包装维护有误"));
				}
				// PACK_QTY.Value throws if the pack ratio is null.
				decimal packQty = uomInfo.PACK_QTY.Value;
				//获取完成之后需要乘以这个比率
				dto.PACK_QTY = packQty;

				//转换成EA数量
				dto.ORDER_QTY = dto.ORDER_QTY * packQty;

				//订单原始数量
				if (dto.ORIGINAL_QTY == null || dto.ORIGINAL_QTY == 0)
				{
					if (dto.ORDER_QTY > 0)
					{
						dto.ORIGINAL_QTY = dto.ORDER_QTY;
					}
				}

				dto.LENGTH = sku.LENGTH;
				dto.WIDTH = sku.WIDTH;
				dto.HEIGHT = sku.HEIGHT;
				dto.VOLUME = sku.VOLUME;
				dto.GROSS_WGT = sku.GROSS_WGT;
				dto.NET_WGT = sku.NET_WGT;
				// Totals scale the per-unit SKU values by the EA quantity. For example, gross
				// weight 0.5 × 60 gives 30. A null dimension gives a null total.
				dto.TOTAL_GROSS_WGT = dto.GROSS_WGT * dto.ORDER_QTY;
				dto.TOTAL_NET_WGT = dto.NET_WGT * dto.ORDER_QTY;
				dto.TOTAL_VOLUME = dto.VOLUME * dto.ORDER_QTY;

				dto.UNIT_PRICE = sku.sku_rule.SALE_PRICE;
				// A missing sale price counts as 0, so the amount is 0 rather than null.
				dto.TOTAL_AMOUNT = dto.UNIT_PRICE.GetValueOrDefault() * dto.ORDER_QTY;


				dto.EXTERNAL_ORDER_ID = shippingorderEditDTO.EXTERNAL_ORDER_ID;
                // The scan type travels in SOD_UDF20, which GetShippingOrderDetail returns to the
                // screen.
                dto.SOD_UDF20 = scanType;
				
				// The detail entity is mapped from the finished DTO, then filled by the base
				// service, then passed through ConvertNULL before it is collected.
				WmsAutoMapper.Mapper.Map(dto, entity);
				baseService.AutoFillModelData(entity);
				CommonMethod.ConvertNULL(entity, true);
				shippingOrderDetailListToAdd.Add(entity);

				//订单明细的批属性
				var so_detail_lot = new shipping_detail_lot();

				WmsAutoMapper.Mapper.Map(dto, so_detail_lot);

				// Default lot attributes are applied with type "OT", using the owner and SKU from
				// the already-mapped detail entity.
				CommonMethod.SetLotAttrDefault<shipping_detail_lot>(_unity, so_detail_lot, "OT", entity.SKU_OWNER_ID, entity.OWNER_ID, entity.SKU_ID);

				baseService.AutoFillModelData(so_detail_lot);
				so_detail_lotListToAdd.Add(so_detail_lot);

				//SO自定义字段
				var sd_udf = new shipping_detail_udf();
				WmsAutoMapper.Mapper.Map(dto, sd_udf);

				baseService.AutoFillModelData(sd_udf);
				detailUdfListToAdd.Add(sd_udf);
			}

			// The three lists are parallel, and the same index refers to the same order line.
			allSoDetails.details = shippingOrderDetailListToAdd;
			allSoDetails.detailLots = so_detail_lotListToAdd;
			allSoDetails.detailUdfs = detailUdfListToAdd;

			return allSoDetails;
		}

		/// <summary>
		/// Lists all active owners. Only the current user's default owner is flagged "Y". If the
		/// user has no default owner right, every owner is flagged "N". The isDefalut key is
		/// returned under that exact spelling.
		/// </summary>
		public List<object> GetOnwers()
		{
			List<object> list = new List<object>();
			var owners = _repo
				.GetByQuery<owner>(a => a.IS_ACTIVE == "Y").ToList();

			// Despite its name, this holds the OWNER_ID of the user's default owner right, or
			// null.
			var loginUserId = UserContext.GetLoginUser().GetListOwnerRight()?.Find(x => x.IS_DEFAULT == "Y")?.OWNER_ID;
			foreach (var item in owners)
			{
				string defalutSetting = "N";
				if (!string.IsNullOrEmpty(loginUserId) && loginUserId == item.OWNER_ID)
				{
					defalutSetting = "Y";
				}
				list.Add(new
				{
					item.OWNER_ID,
					item.OWNER_NAME,
					item.OWNER_SHORT_NAME,
					isDefalut = defalutSetting
				});
			}
			return list;
		}


		/// <summary>
		/// Projects the order's view rows into anonymous objects with the fields the screen shows,
		/// including the scan type in SOD_UDF20. An unknown order gives an empty list.
		/// </summary>
		public List<object> GetShippingOrderDetail(string shippingOrderId)
		{
			List<object> sodDetails = new List<object>();
			var result = _repo
				.GetByQuery<v_shipping_detail_list>(p => p.SHIPPING_ORDER_ID == shippingOrderId);

			foreach (var item in result)
			{
				sodDetails.Add(new
				{
					item.SHIPPING_ORDER_ID,
					item.LINE_ID,
					item.EXTERNAL_ORDER_ID,
					item.OWNER_ID,
					item.LPN_ID,
					item.CASE_ID,
					item.CUSTOMER_ID,
					item.CUSTOMER_NAME,
					item.SKU_ID,
					item.SKU_NAME,
					item.ORDER_QTY,
					item.ALLOCATED_QTY,
					item.PICKED_QTY,
					item.UOM_ID,
					item.STOCKUP_QTY,
                    item.SOD_UDF20
                });
			}
			return sodDetails;
		}


		/// <summary>
		/// The receipt goes to toWhid and records fromWhid as its source. An empty receipt type
		/// falls back to "10". Customer, carrier, transport and port fields are copied from the
		/// order.
		/// </summary>
		private ReceiptEditDTO BuildReceiptInfo(v_shipping_list order, List<v_shipping_detail_list> orderDetails,
		string receiptType, string fromWhid, string toWhid)
		{
			ReceiptEditDTO dto = new ReceiptEditDTO();
			dto.EXTERNAL_RECEIPT_ID = order.EXTERNAL_ORDER_ID;
			dto.RECEIPT_TYPE_SC = !string.IsNullOrEmpty(receiptType) ? receiptType : "10";
			dto.WH_ID = toWhid;
			dto.FROM_WH_ID = fromWhid;
			dto.CUSTOMER_ID = order.CUSTOMER_ID;
			dto.CUSTOMER_NAME = order.CUSTOMER_NAME;
			dto.CARRIER_ID = order.CARRIER_ID;
			dto.TRANSPORT_MODE_GID = order.TRANSPORT_MODE_GID;
			dto.TRANSPORT_MODE_ID = order.TRANSPORT_MODE_ID;
			dto.SRC_PORT = order.SRC_PORT;
			dto.DEST_PORT = order.DEST_PORT;
			dto.OWNER_ID = order.OWNER_ID;
			dto.SKU_OWNER_ID = order.SKU_OWNER_ID;

			foreach (var od in orderDetails)
			{

				ReceiptDetailEditDTO item = new ReceiptDetailEditDTO();


				item.EXTERNAL_RECEIPT_ID = od.EXTERNAL_ORDER_ID;
				item.EXTERNAL_LINE_ID = od.EXTERNAL_LINE_ID;
				item.SKU_ID = od.SKU_ID;
				item.SKU_NAME = od.SKU_NAME;
				item.SKU_OWNER_ID = od.SKU_OWNER_ID;
				item.SKU_PROPERTY = od.SKU_PROPERTY;

				// Only lot attributes 01 to 07 are carried over. The order's UDF1 to UDF10 become
				// the receipt's RD_UDF1 to RD_UDF10.
				item.LOT_ATTR01 = od.LOT_ATTR01;
				item.LOT_ATTR02 = od.LOT_ATTR02;
				item.LOT_ATTR03 = od.LOT_ATTR03;
				item.LOT_ATTR04 = od.LOT_ATTR04;
				item.LOT_ATTR05 = od.LOT_ATTR05;
				item.LOT_ATTR06 = od.LOT_ATTR06;
				item.LOT_ATTR07 = od.LOT_ATTR07;

				item.RD_UDF1 = od.SOD_UDF1;
				item.RD_UDF2 = od.SOD_UDF2;
				item.RD_UDF3 = od.SOD_UDF3;
				item.RD_UDF4 = od.SOD_UDF4;
				item.RD_UDF5 = od.SOD_UDF5;
				item.RD_UDF6 = od.SOD_UDF6;
				item.RD_UDF7 = od.SOD_UDF7;
				item.RD_UDF8 = od.SOD_UDF8;
				item.RD_UDF9 = od.SOD_UDF9;
				item.RD_UDF10 = od.SOD_UDF10;

				// The expected quantity is the order quantity, with null treated as 0. The LINE_ID
				// is kept, so receipt lines match the order line numbers.
				item.EXPECTED_QTY = od.ORDER_QTY.GetValueOrDefault();
				item.ORIGINAL_QTY = od.ORIGINAL_QTY;
				item.PACK_ID = od.PACK_ID;
				item.PACK_QTY = od.PACK_QTY;
				item.SKU_OWNER_ID = od.SKU_OWNER_ID;
				item.OWNER_ID = od.OWNER_ID;
				item.LINE_ID = od.LINE_ID;

				dto.ReceiptDetailList.Add(item);
			}

			return dto;
		}

		#region 综合报表
		/// <summary>
		/// Restricts the caller's query to orders with stockup detail rows created in the last 90
		/// days, then returns one page of those orders with readable status and type text plus the
		/// total count.
		/// </summary>
		public object GetAllocateAndPickShippingOrder(SearchParameters searchParameters)
		{
			var result = new List<object>();
			DateTime dtPickUpDateTime = DateTime.Now.AddDays(-90);


			var shippingOrderIds = _repo.GetByQuery<shipping_stockup_detail>(a => a.CREATED_DATE > dtPickUpDateTime).Select(a => a.SHIPPING_ORDER_ID).Distinct().ToList();
			// This adds the condition to the caller's SearchParameters object itself, so that
			// object carries the extra filter after the call.
			searchParameters.QueryModel.Items.Add(
							new ConditionItem
							{
								Field = "SHIPPING_ORDER_ID",
								Method = QueryMethod.SUBQUERY,
								Value = shippingOrderIds.ToArray(),
							});
			searchParameters.PageInfo.IsGetTotalCount = true;
			var shippingOrders = _repo.GetByPage<v_shipping_list>(searchParameters).ToList();
            // Both code tables are loaded once and ordered by SEQ_NO, so a duplicated code
            // resolves to the entry with the lowest sequence number.
            var codes = _repo.GetByQuery<sys_code_detail>(a => (a.SYS_CODE_TYPE == "OrderStatus" || a.SYS_CODE_TYPE=="ShippingOrderType") && a.IS_ACTIVE=="Y").OrderBy(o => o.SEQ_NO).ToList();

			foreach (var item in shippingOrders)
			{
				//出库订单状态描述	待分配（｜待拣货｜已拣货）（10 90 95）
				var statu_desc = codes.Where(a => a.SYS_CODE_TYPE == "OrderStatus" && a.SYS_CODE == item.ORDER_STATUS_SC.ToString()).FirstOrDefault()?.SYS_CODE_DESCR_CH;
                // An order whose status or type code has no active entry gets a null description.
                var order_type = codes.Where(a => a.SYS_CODE_TYPE == "ShippingOrderType" && a.SYS_CODE == item.ORDER_TYPE_SC.ToString()).FirstOrDefault()?.SYS_CODE_DESCR_CH;
                result.Add(new
				{
					item.SHIPPING_ORDER_ID,
					item.EXTERNAL_ORDER_ID,
					ORDER_STATUS_DESC = statu_desc,
					item.ORDER_STATUS_SC,
                    ORDER_TYPE_DESC = order_type,
                    item.ORDER_TYPE_SC,
					item.OWNER_ID,
					item.TOTAL_ORDER_QTY,
					item.TOTAL_ALLOCATED_QTY,
					item.TOTAL_PICKED_QTY,
					item.CUSTOMER_ID,
					item.CUSTOMER_NAME,
					item.CREATED_DATE
				});
			}

			// TotalCount is available here because IsGetTotalCount was set before the paged query
			// ran.
			return new { result, total_count = searchParameters.PageInfo.TotalCount };

		}

		#endregion
	}
}
