/*
 * Builds and reads shipping-order data for a warehouse: detail and stock-up queries, allocation
 * with picking, cancellation, shipping with an in-transit transfer, location lookup, owner lists
 * and new detail lines made from inventory rows. Every method works through the inherited _repo
 * for queries, _unity to resolve processors and services, and _unitofWork for saving and for
 * database transactions. The allocation and pick processors are resolved once per call and reused
 * for each line, so SetProcessData must be called for a line before that line's Exceute,
 * ManualExceute or Cancel. Shipping hands the order header from CacheShippingOrderRelatedData to
 * ExcuteTransfer, which saves a transfer and then submits it to create a receipt. BuildReceiptInfo
 * maps a shipping order's header and lines onto a ReceiptEditDTO for the receipt save in Excute.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 数据服务
    /// </summary>
    public partial class JALROTORService : BaseService, Common.ApplicationService.IAppService

    {
        #region 出货单明细查询

        /// <summary>
        ///  出货单明细查询
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        public List<dynamic> GetShippingOrderDetail(string shippingOrderId)
        {
            // Rows are anonymous objects, so callers can read only the sixteen properties named
            // below, and only at runtime through dynamic.
            List<dynamic> dynamicList = new List<dynamic>();
            var orderData = _repo.GetByQuery<v_shipping_detail_list>(p => p.SHIPPING_ORDER_ID == shippingOrderId, true, false);

            List<string> skuid = orderData.Select(a => a.SKU_ID).ToList();

             var skulist=  _repo.GetByQuery<sku>(p => skuid.Contains(p.SKU_ID), true, false);

            // One output row per view row for the order; an order with no rows in the view gives
            // an empty list.
            foreach (var item in orderData)
            {
                dynamicList.Add(new
                {
                    SHIPPING_ORDER_ID= item.SHIPPING_ORDER_ID,
                    LINE_ID = item.LINE_ID,
                    EXTERNAL_ORDER_ID = item.EXTERNAL_ORDER_ID,
                    OWNER_ID = item.OWNER_ID,
                    LPN_ID = item.LPN_ID,
                    CASE_ID = item.CASE_ID,
                    CUSTOMER_ID = item.CUSTOMER_ID,
                    CUSTOMER_NAME = item.CUSTOMER_NAME,
                    SKU_ID = item.SKU_ID,
                    SKU_NAME = item.SKU_NAME,
                    ORDER_QTY = item.ORDER_QTY,
                    ALLOCATED_QTY = item.ALLOCATED_QTY,
                    PICKED_QTY = item.PICKED_QTY,
                    UOM_ID = item.UOM_ID,
                    STOCKUP_QTY = item.STOCKUP_QTY,
                    SOD_UDF20 = item.SOD_UDF20,
                });
            }
            return dynamicList;
        }
        #endregion
        #region 出货单 分配拣货
        /// <summary>
        ///  出货单 分配拣货
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public void AllocationAndPick(string shippingOrderId)
        {

            // Both processors are resolved once and reused for every line, so each iteration loads
            // its line with SetProcessData before running.
            AllocationProcessor processor = _unity.Resolve<AllocationProcessor>();

            PickProcessor pickProcessor = _unity.Resolve<PickProcessor>();

            var userdata = UserContext.GetLoginUser();

            // Only lines with ORDER_STATUS_SC 10 are processed and lines in any other status are
            // left alone; if none match, the method throws before a transaction is opened.
            var shippOrderData = _repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.ORDER_STATUS_SC == 10, true, false);

            if (!shippOrderData.Any())
            {
                throw new Exception("出库单明细不存在".R());
            }
            // One ReadCommitted transaction covers all lines, so a failure on any line rolls back
            // the allocation and picking already done for the earlier lines.
            using (IDbContextTransaction trans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    foreach (var item in shippOrderData)
                    {
                        // Allocation must run before picking for each line, because ManualExceute
                        // takes the PickDetails that this allocation produced.
                        processor.SetProcessData(item, true, true);
                        //执行
                        processor.Exceute();

                        pickProcessor.SetProcessData(item, true, true);
                        pickProcessor.ManualExceute(processor.PickDetails, false);

                    }

                    trans.Commit();
                }
                catch (Exception)
                {
                    // The rollback runs before the bare throw, so the caller receives the original
                    // exception after the data is restored.
                    trans.Rollback();
                    throw;
                }
            }
        }
        #endregion
        #region 出货单 取消拣货
        /// <summary>
        ///  出货单 取消拣货
        /// </summary>
        /// <param name="orderid"></param>
        /// <param name="lineIds"></param>
        public void ShippOrderCancelPickByIds(string orderid, List<decimal> lineIds)
        {

            AllocationProcessor processor = _unity.Resolve<AllocationProcessor>();

            PickProcessor pickProcessor = _unity.Resolve<PickProcessor>();

            // Pick rows for all chosen lines are read in one query and split per line in the loop
            // below.
            var shippMdDat = _repo.GetByQuery<shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == orderid && lineIds.Contains(q.ORDER_LINE_ID.Value), true, false);

            //单头
            var shippOrderData = _repo.GetByID<shipping_order>(orderid);

            // Line ids with no detail row in this order are skipped, because the loop only visits
            // the rows this query returns.
            var shippOrderDetailData = _repo.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == orderid && lineIds.Contains(q.LINE_ID), true, false);

            using (IDbContextTransaction trans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {

                    var lstData = new List<object[]>();

                    foreach (var orderDetail in shippOrderDetailData)
                    {
                        // A line with no pick rows gives an empty list, so both processors get
                        // empty dictionaries for it.
                        var pickDetailsRow = shippMdDat.Where(w => w.ORDER_LINE_ID == orderDetail.LINE_ID).ToList();

                        // Picking is cancelled before allocation, the reverse of
                        // AllocationAndPick; each pick row is mapped to its PICKED_QTY, with null
                        // counted as 0.
                        pickProcessor.SetProcessData(orderDetail, true, true, shippOrderData);
                        pickProcessor.SetPickDetails(pickDetailsRow.ToDictionary(n => n, n => n.PICKED_QTY.GetValueOrDefault()));
                        pickProcessor.Cancel(pickDetailsRow);

                        // Allocation is then cancelled using each pick row's ALLOCATED_QTY, with
                        // null counted as 0.
                        processor.SetProcessData(orderDetail, true, true, shippOrderData);
                        processor.SetPickDetailDic(pickDetailsRow.ToDictionary(n => n, n => n.ALLOCATED_QTY.GetValueOrDefault()));
                        processor.Cancel(pickDetailsRow);
                        // Each cancelled line adds an (order id, line id) key pair, so all lines
                        // are deleted in one call after the loop.
                        lstData.Add(new object[] { orderid, Convert.ToDecimal(orderDetail.LINE_ID) });


                    }
                    // The detail lines are deleted from SHIPPING_ORDER_DETAIL, so cancelled lines
                    // leave the order instead of staying at a lower status.
                    _baseInfoService.Delete("SHIPPING_ORDER_DETAIL", lstData);


                    // Pending unit-of-work changes are saved first, so they are written inside the
                    // transaction that commits next.
                    _unitofWork.Commit(true);
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    throw ex;
                }
            }
        }
        #endregion
        #region 出货单 装车
        /// <summary>
        ///  出货单 装车
        /// </summary>
        /// <param name="orderid"></param>
        /// <param name="receiptType"></param>
        public void Shipping(string orderid, string receiptType="10")
        {
            // The order is shipped as far as possible, and the header then comes from the resolved
            // CacheShippingOrderRelatedData through GetOrder rather than from a new repository
            // read.
            var ShippingService = _unity.Resolve<ShippingAppService>();
            ShippingService.AutoShippingAsPossible(orderid);

            var cache = _unity.Resolve<CacheShippingOrderRelatedData>();
            this.ExcuteTransfer(cache.GetOrder(), receiptType);
        }

        /// <summary>
        /// Creates an in-transit transfer from the order's shipped lines and submits it to generate
        /// a receipt; each failure path ends in an exception with a message prefix.
        /// </summary>
        public void ExcuteTransfer(shipping_order shorder, string receiptType)


        {
            WHConfigQueryDTO whConfig = _unity.Resolve<WHConfigQueryDTO>();

           // Only history rows already at OrderStatus.Shipped with IS_SHIPPING_INTRANSIT "N" go
           // into the transfer.
           var shDetails = _repo.GetByQuery<shipping_detail_history>(n => shorder.SHIPPING_ORDER_ID == n.SHIPPING_ORDER_ID && n.ORDER_STATUS_SC == OrderStatus.Shipped && n.IS_SHIPPING_INTRANSIT == "N", true, false);

            var service = _unity.Resolve<OutboundFunction>();


            var outboundService = _unity.Resolve<OutboundInfoService>();

            //保存转仓单
            var syncResult = service.SaveShippingIntransit(_unity, _unitofWork, shorder, shDetails);

            // Only IS_OK "Y" counts as success; any other value goes to the else branch and throws
            // with the save's ERROR_MSG.
            if (syncResult.IS_OK == "Y")
            {
                try
                {
                    //保存系统单据
                    this._unitofWork.Commit(isUseTransaction: true);

                    //提交生成入库单
                    syncResult = outboundService.SubmitShippingIntransit(syncResult.OTHER_INFO, whConfig, receiptType).FirstOrDefault();

                    // A missing result and IS_OK "N" both fail; the ?. lets the message be built
                    // even when the result is null.
                    if (syncResult == null || syncResult.IS_OK == "N")
                    {
                        throw new Exception(("提交生成入库单失败:" + syncResult?.ERROR_MSG).R());
                    }

                }
                catch (Exception ex)
                {

                    // This catch also receives the exception thrown just above, so a failed
                    // submission reaches the caller with the transfer-failure prefix placed before
                    // the submission message.
                    throw new Exception(("创建转仓单失败:" + ex.Message).R());
                }
            }
            else
            {
                throw new Exception(("创建转仓单失败:" + syncResult.ERROR_MSG).R());
            }
        }

        /// <summary>
        /// 执行转仓入库
        /// </summary>
        /// <param name="shorder"></param>
        /// <param name="receiptType"></param>
        public void Excute(shipping_order shorder, string receiptType)
        {


            var inboutService = _unity.Resolve<InboundInfoService>();

        var unitofWork =    _unity.Resolve<UnitOfWork<scmwmsContext>>();

            //单头
            var order = _repo.GetByQuery<v_shipping_list>(n => n.SHIPPING_ORDER_ID == shorder.SHIPPING_ORDER_ID, true, false).FirstOrDefault();
            // Header and lines are both read from the views by the order id of the order that was
            // passed in.
            var orderDetails = _repo.GetByQuery<v_shipping_detail_list>(n => n.SHIPPING_ORDER_ID == shorder.SHIPPING_ORDER_ID, true, false);

            // The order's WH_ID becomes the receipt's source warehouse and DEST_WH_GID its
            // destination.
            var receiptOrder = BuildReceiptInfo(order, orderDetails, receiptType, shorder.WH_ID, shorder.DEST_WH_GID);

           // The single receipt is wrapped in a list, and an empty string is passed as the first
           // argument.
           var result = inboutService.SaveReceipt("", new List<object>() { receiptOrder},  _unity);




        }
        /// <summary>
        /// 根据出库单 组装入库需要参数
        /// </summary>
        /// <param name="order"></param>
        /// <param name="orderDetails"></param>
        /// <param name="receiptType"></param>
        /// <param name="fromWhid"></param>
        /// <param name="toWhid"></param>
        /// <returns></returns>
        private ReceiptEditDTO BuildReceiptInfo(v_shipping_list order, List<v_shipping_detail_list> orderDetails, string receiptType, string fromWhid, string toWhid

        )
        {
            ReceiptEditDTO receiptOrderData = new ReceiptEditDTO();

            receiptOrderData.EXTERNAL_RECEIPT_ID = order.EXTERNAL_ORDER_ID;
            // A null or empty receiptType falls back to "10", which is also the default used by
            // Shipping.
            receiptOrderData.RECEIPT_TYPE_SC = !string.IsNullOrEmpty(receiptType) ? receiptType : "10";
            // The receipt is booked into the destination warehouse, and FROM_WH_ID records where
            // the goods came from.
            receiptOrderData.WH_ID = toWhid;
            receiptOrderData.FROM_WH_ID = fromWhid;
            receiptOrderData.CUSTOMER_ID = order.CUSTOMER_ID;
            receiptOrderData.CUSTOMER_NAME = order.CUSTOMER_NAME;
            receiptOrderData.CARRIER_ID = order.CARRIER_ID;
            receiptOrderData.TRANSPORT_MODE_GID = order.TRANSPORT_MODE_GID;
            receiptOrderData.TRANSPORT_MODE_ID = order.TRANSPORT_MODE_ID;
            receiptOrderData.SRC_PORT = order.SRC_PORT;
            receiptOrderData.DEST_PORT = order.DEST_PORT;
            receiptOrderData.OWNER_ID = order.OWNER_ID;
            receiptOrderData.SKU_OWNER_ID = order.SKU_OWNER_ID;
            // Each shipping line becomes one receipt line that keeps the same LINE_ID, so the two
            // documents match line by line.
            foreach (var item in orderDetails)
            {
                ReceiptDetailEditDTO detailRowData = new ReceiptDetailEditDTO();
                detailRowData.EXTERNAL_RECEIPT_ID = item.EXTERNAL_ORDER_ID;
                detailRowData.EXTERNAL_LINE_ID = item.EXTERNAL_LINE_ID;
                detailRowData.SKU_ID = item.SKU_ID;
                detailRowData.SKU_NAME = item.SKU_NAME;
                detailRowData.SKU_OWNER_ID = item.SKU_OWNER_ID;
                detailRowData.SKU_PROPERTY = item.SKU_PROPERTY;
                detailRowData.LOT_ATTR01 = item.LOT_ATTR01;
                detailRowData.LOT_ATTR02 = item.LOT_ATTR02;
                detailRowData.LOT_ATTR03 = item.LOT_ATTR03;
                detailRowData.LOT_ATTR04 = item.LOT_ATTR04;
                detailRowData.LOT_ATTR05 = item.LOT_ATTR05;
                detailRowData.LOT_ATTR06 = item.LOT_ATTR06;
                detailRowData.LOT_ATTR07 = item.LOT_ATTR07;
                // Only SOD_UDF1 to SOD_UDF10 are copied, each to the RD_UDF field with the same
                // number.
                detailRowData.RD_UDF1 = item.SOD_UDF1;
                detailRowData.RD_UDF2 = item.SOD_UDF2;
                detailRowData.RD_UDF3 = item.SOD_UDF3;
                detailRowData.RD_UDF4 = item.SOD_UDF4;
                detailRowData.RD_UDF5 = item.SOD_UDF5;
                detailRowData.RD_UDF6 = item.SOD_UDF6;
                detailRowData.RD_UDF7 = item.SOD_UDF7;
                detailRowData.RD_UDF8 = item.SOD_UDF8;
                detailRowData.RD_UDF9 = item.SOD_UDF9;
                detailRowData.RD_UDF10 = item.SOD_UDF10;
                // The expected receipt quantity is the shipped ORDER_QTY, with null counted as 0.
                detailRowData.EXPECTED_QTY = item.ORDER_QTY.GetValueOrDefault();
                detailRowData.ORIGINAL_QTY = item.ORIGINAL_QTY;
                detailRowData.PACK_ID = item.PACK_ID;
                detailRowData.PACK_QTY = item.PACK_QTY;
                detailRowData.SKU_OWNER_ID = item.SKU_OWNER_ID;
                detailRowData.OWNER_ID = item.OWNER_ID;
                detailRowData.LINE_ID = item.LINE_ID;

                receiptOrderData.ReceiptDetailList.Add(detailRowData);
            }

            return receiptOrderData;
        }
        #endregion
        /// <summary>
        /// 备货查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public dynamic GetAllocateAndPickShippingOrder(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {

            List<dynamic> dynamicList = new List<dynamic>();


            // The cutoff is local time minus 90 days; stock-up rows created before it do not make
            // their order eligible.
            var uctcDate = DateTime.Now.AddDays(-90);

            var queryCondition = searchParameters.QueryModel.Items;

            //备货单列表
            var shippingStockupDetailList = _repo.GetByQuery<shipping_stockup_detail>(a => a.CREATED_DATE > uctcDate, true, false).Select(a => a.SHIPPING_ORDER_ID).Distinct().ToList();
            // The IN condition is added to the caller's searchParameters object itself, limiting
            // the page to orders that have a recent stock-up row.
            searchParameters.QueryModel.Items.Add(new ConditionItem
            {
                Field = "SHIPPING_ORDER_ID",
                Method = QueryMethod.In,
                Value = shippingStockupDetailList.ToArray()
            });


            // The total count is requested so that it can be returned together with the page.
            searchParameters.PageInfo.IsGetTotalCount = true;

            var orderPagesData = _repo.GetByPage<v_shipping_list>(searchParameters, "", false).ToList();

            // Active codes of both types are loaded once before the loop, ordered by SEQ_NO, so a
            // code listed twice resolves to the entry with the lowest SEQ_NO.
            var codeDetail = _repo.GetByQuery<sys_code_detail>(a => (a.SYS_CODE_TYPE == "OrderStatus" || a.SYS_CODE_TYPE == "ShippingOrderType") && a.IS_ACTIVE == "Y", true, false).OrderBy(o => o.SEQ_NO).ToList();

            foreach (var item in orderPagesData)
            {
                // The numeric status is turned into a string to match SYS_CODE; a status with no
                // active code gives a null description.
                var orderStatusSc = codeDetail.Where(a => a.SYS_CODE_TYPE == "OrderStatus" && a.SYS_CODE == item.ORDER_STATUS_SC.ToString())?.FirstOrDefault()?.SYS_CODE_DESCR_CH;

                var orderTypeSc = codeDetail.Where(a => a.SYS_CODE_TYPE == "ShippingOrderType" && a.SYS_CODE == item.ORDER_TYPE_SC.ToString())?.FirstOrDefault()?.SYS_CODE_DESCR_CH;

                // Each code is returned both as its description and as the raw value in the
                // matching property that ends in "id".
                dynamicList.Add(new
                {
                    SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID,
                    EXTERNAL_ORDER_ID = item.EXTERNAL_ORDER_ID,//出货单.
                    ORDER_STATUS_SC = orderStatusSc,//出货单.
                    ORDER_STATUS_SCid = item.ORDER_STATUS_SC,//出货单.
                    ORDER_TYPE_SC = orderTypeSc,//出货单.
                    ORDER_TYPE_SCid = item.ORDER_TYPE_SC,//出货单.
                    OWNER_ID = item.OWNER_ID,//出货单.
                    TOTAL_ORDER_QTY = item.TOTAL_ORDER_QTY,//出货单.
                    TOTAL_ALLOCATED_QTY = item.TOTAL_ALLOCATED_QTY,//出货单.
                    TOTAL_PICKED_QTY = item.TOTAL_PICKED_QTY,//出货单.
                    CUSTOMER_ID = item.CUSTOMER_ID,//出货单.
                    CUSTOMER_NAME = item.CUSTOMER_NAME,
                    CREATED_DATE=item.CREATED_DATE
                });
            }

            return new { Data = dynamicList, TotalItemCount = searchParameters.PageInfo.TotalCount };
        }
        #region 根据托盘编号或者箱号查询货位
        /// <summary>
        ///  根据托盘编号或者箱号查询货位
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="caseId"></param>
        /// <returns></returns>
        public dynamic GetLocByLpnOrCase(string lpnId, string caseId)

        {
          var query= new { lpnId= lpnId, caseId= caseId };

            // lpnId takes precedence, and caseId is ignored whenever lpnId is not empty.
            if (!string.IsNullOrEmpty(query.lpnId))
            {

                // Only inventory with AVAILABLE_QTY above 0 counts, and each location appears once
                // however many rows share it.
                var data = _repo.GetByQuery<vinventory>(a => a.LPN_ID == query.lpnId && a.AVAILABLE_QTY > 0).ToList();

                return new { Data = data.Select(a=>a.LOC).Distinct().ToList() };
            }
            if (!string.IsNullOrEmpty(query.caseId))
            {
                var data = _repo.GetByQuery<vinventory>(a => a.CASE_ID == query.caseId && a.AVAILABLE_QTY > 0).ToList();
                return new { Data = data.Select(a => a.LOC).Distinct().ToList() };
            }
            // When neither id is given, an empty list is returned in the same { Data } shape.
            var data2 = new List<vinventory>();

            return new { Data = data2.Select(a => a.LOC).Distinct().ToList() };
        }
        #endregion

   		/// <summary>
   		/// Lists active owners and marks the login user's default owner with isDefalut "Y".
   		/// </summary>
   		public List<object> GetOnwers()
   		{
   			List<object> list = new List<object>();
   			var owners = _repo
   				.GetByQuery<owner>(a => a.IS_ACTIVE == "Y").ToList();

   			// The default is the first owner right with IS_DEFAULT "Y"; if there is none, the id
   			// is null and every owner gets "N".
   			var loginUserId = UserContext.GetLoginUser().GetListOwnerRight()?.Find(x => x.IS_DEFAULT == "Y")?.OWNER_ID;
   			foreach (var item in owners)
   			{
   				string defalutSetting = "N";
   				if (!string.IsNullOrEmpty(loginUserId) && loginUserId == item.OWNER_ID)
   				{
   					defalutSetting = "Y";
   				}
   				// Callers receive the flag under the property name isDefalut, spelled as it is
   				// here.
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
   		/// Builds detail, lot and UDF entities for new order lines without saving them; the three
   		/// lists are filled in step, so index i in each belongs to the same line.
   		/// </summary>
   		public AllShippingOrderDetails CreateShippingOrderDetail(ShippingOrderEditDTO shippingorderEditDTO, List<vinventory> invavInfos,string scanType)
   		{
   			CacheOwnerInfo cacheOwnerInfo = _unity.Resolve<CacheOwnerInfo>();
   			BaseService baseService = _unity.Resolve<BaseService>();
   			ISkuPackService skuPackService = _unity.Resolve<ISkuPackService>();
   			List<ShippingOrderDetailEditDTO> toAddSoDetails = new List<ShippingOrderDetailEditDTO>();
   			var allSoDetails = new AllShippingOrderDetails();

   			// Each inventory row becomes one line with status "10" that asks for the row's whole
   			// AVAILABLE_QTY.
   			foreach (vinventory invavInfo in invavInfos)
   			{
   				ShippingOrderDetailEditDTO sodetailDTO = new ShippingOrderDetailEditDTO();
   				sodetailDTO.SHIPPING_ORDER_ID = shippingorderEditDTO.SHIPPING_ORDER_ID;
   				sodetailDTO.OWNER_ID = shippingorderEditDTO.OWNER_ID;
   				sodetailDTO.SKU_OWNER_ID = shippingorderEditDTO.OWNER_ID;
   				sodetailDTO.ORDER_STATUS_SC = "10";
   				sodetailDTO.SKU_ID = invavInfo.SKU_ID;
   				sodetailDTO.LPN_ID = invavInfo.LPN_ID;
   				sodetailDTO.CASE_ID = invavInfo.CASE_ID;
   				sodetailDTO.ORDER_QTY = invavInfo.AVAILABLE_QTY;

   				toAddSoDetails.Add(sodetailDTO);
   			}

   			var skuIds = invavInfos.Select(a => a.SKU_ID).ToList();
   			// SKUs and their rules are loaded into the owner cache before the loop, which reads
   			// both through GetSku and GetSkuRule.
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
   				// The DTOs built above never set LINE_ID, so a line with LINE_ID 0 takes the next
   				// number.
   				if (dto.LINE_ID == 0) dto.LINE_ID = itemNo++;

   				var entity = new shipping_order_detail();
   				// A missing or inactive SKU throws BusinessException, ending the whole build with
   				// no partial result.
   				var sku = cacheOwnerInfo.GetSku(shippingorderEditDTO.OWNER_ID, dto.SKU_ID);
   				if (sku != null)
   				{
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
   				// The pack always comes from the SKU; an empty PACK_ID, an unknown pack or a pack
   				// without an EA unit throws.
   				dto.PACK_ID = sku.PACK_ID;
   				if (string.IsNullOrEmpty(dto.PACK_ID))
   				{
   					throw new BusinessException(dto.PACK_ID + C.R("包装不存在"));
   				}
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

   				// SKU_OWNER_ID was set equal to OWNER_ID above, so the rule is looked up under the
   				// order owner.
   				sku_rule sRule = cacheOwnerInfo.GetSkuRule(dto.SKU_OWNER_ID, dto.SKU_ID);
   				dto.ROTATION_RULE_ID = sRule.ROTATION_RULE_ID;
   				dto.PREALLOCATE_RULE_ID = sRule.PREALLOCATE_RULE_ID;
   				dto.ALLOCATE_RULE_ID = sRule.ALLOCATE_RULE_ID;

   				// Both UOM fields are set to the EA unit, so the pack lookup below finds the EA
   				// entry.
   				dto.EA_UOM_ID = uomId;
   				dto.UOM_ID = uomId;



   				//UOM的包装比率 有可能不是EA 要做转换才行
   				var uomInfo = skuPackService.GetPackByUom(dto.UOM_ID);
   				if (uomInfo == null)
   				{
   					throw new Exception(C.R("包装维护有误"));
   				}
   				// ORDER_QTY is multiplied by the pack ratio of the UOM; for example, 12 available
   				// with a PACK_QTY of 5 becomes 60.
   				decimal packQty = uomInfo.PACK_QTY.Value;
   				//获取完成之后需要乘以这个比率
   				dto.PACK_QTY = packQty;

   				//转换成EA数量
   				dto.ORDER_QTY = dto.ORDER_QTY * packQty;

   				//订单原始数量
   				if (dto.ORIGINAL_QTY == null || dto.ORIGINAL_QTY == 0)
   				{
   					// ORIGINAL_QTY is filled only when it is empty or 0 and the converted quantity
   					// is positive.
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
   				// Totals are the per-unit values times the converted quantity; for example, a
   				// GROSS_WGT of 0.5 times 60 gives 30.
   				dto.TOTAL_GROSS_WGT = dto.GROSS_WGT * dto.ORDER_QTY;
   				dto.TOTAL_NET_WGT = dto.NET_WGT * dto.ORDER_QTY;
   				dto.TOTAL_VOLUME = dto.VOLUME * dto.ORDER_QTY;

   				// The price comes from the SKU's rule; a null price makes TOTAL_AMOUNT 0.
   				dto.UNIT_PRICE = sku.sku_rule.SALE_PRICE;
   				dto.TOTAL_AMOUNT = dto.UNIT_PRICE.GetValueOrDefault() * dto.ORDER_QTY;


   				dto.EXTERNAL_ORDER_ID = shippingorderEditDTO.EXTERNAL_ORDER_ID;
                   // The scan type is kept in SOD_UDF20, which GetShippingOrderDetail returns.
                   dto.SOD_UDF20 = scanType;

   				// The DTO is mapped onto the entity, then AutoFillModelData and ConvertNULL run on
   				// it before it is added.
   				WmsAutoMapper.Mapper.Map(dto, entity);
   				baseService.AutoFillModelData(entity);
   				CommonMethod.ConvertNULL(entity, true);
   				shippingOrderDetailListToAdd.Add(entity);

   				//订单明细的批属性
   				var so_detail_lot = new shipping_detail_lot();

   				WmsAutoMapper.Mapper.Map(dto, so_detail_lot);

   				// Lot attribute defaults are set after mapping, so they use the SKU and owner ids
   				// already copied onto the entity.
   				CommonMethod.SetLotAttrDefault<shipping_detail_lot>(_unity, so_detail_lot, "OT", entity.SKU_OWNER_ID, entity.OWNER_ID, entity.SKU_ID);

   				baseService.AutoFillModelData(so_detail_lot);
   				so_detail_lotListToAdd.Add(so_detail_lot);

   				//SO自定义字段
   				var sd_udf = new shipping_detail_udf();
   				WmsAutoMapper.Mapper.Map(dto, sd_udf);

   				baseService.AutoFillModelData(sd_udf);
   				detailUdfListToAdd.Add(sd_udf);
   			}

   			// The caller receives the three lists together and is left to save them.
   			allSoDetails.details = shippingOrderDetailListToAdd;
   			allSoDetails.detailLots = so_detail_lotListToAdd;
   			allSoDetails.detailUdfs = detailUdfListToAdd;

   			return allSoDetails;
   		}
    }
}
