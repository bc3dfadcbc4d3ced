/*
 * Serves warehouse screens that list receipts, shipping orders, stock-up rows and inventory, and
 * that pick outbound lines or create manual shipping orders. Read methods query views through the
 * shared repository, then project each row to an anonymous object, adding remaining quantities
 * such as expected minus received or stock-up minus picked. The pick methods lock order lines and
 * check each requested quantity against the line's stock-up minus picked minus shipped. They then
 * run AllocateAndPick, which drives the allocation, pick and stock-up processors in that order,
 * and can call StockupComplete before a single commit. CreateShippingOrder builds the header,
 * line, lot, UDF and process rows from the owner's settings and inserts them all in one database
 * transaction. The processors are resolved once per instance and shared by every call, so each
 * call sets their data again before using them.
 */
using FluentFTP;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore.Storage;
using Nest;
using Quantum.Applications;
using Quantum.Applications.Models;
using Quantum.ExtendedFunctionCore.BaseClass.Service;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.StringConst;
using Quantum.FrameWorkCore.Task;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.WebApp;
using Quantum.SPI;
using Quantum.Storage;
using SCM.Contact.BasicData.DTO;
using SCM.Contract.Configration.DTO.TmsDTO;
using SCM.Contract.Configration.IService;
using SCM.Contract.Mobile.Core;
using SCM.Contract.Mobile.Core.IService;
using SCM.Contract.RoleManage.DTO.Configration.BasicData;
using SCM.Contract.WebApi.Common;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WebWork.IService.WebApi;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.ApiInterface;
using SCM.Contract.WMS7.IService.ApiInterface.Model;
using SCM.Contract.WMS7.IService.ApiInterface.Model.CrossBorder;
using SCM.Contract.WMS7.IService.ApiInterface.Receipt;
using SCM.Contract.WMS7.IService.ApiInterface.Requset;
using SCM.Contract.WMS7.IService.ApiInterface.Shipping;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api.Common;
using SCM.WMS7.DTO.Api.CrossBorder;
using SCM.WMS7.DTO.Api.PRIRORIO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Lottable.Factory;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Report;
using SCM.WMS7.Setting;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.Query;
using SCM.Contract.WMS7.IService.BIReport;
using SCM.Contract.WMS7.IService.ApiInterface.CustomApi;
using SCM.Contract.WMS7.IService.ApiInterface.Yxqc;
using Quantum.Framework.WebApp.Authentication;
using Panda.DynamicWebApi;
using SCM.Contract.Cloud.Authorization;
using Dapper;
using MySqlConnector;
using System.Data.Common;
using SCM.Contract.WMS7.IService.Receipt;
using AutoMapper;
using SCM.Contract.WMS7.Requset;
using System.Net.Http;
using Newtonsoft.Json;
using SCM.Contract.WebWork.Contract;
using SCM.Contract.WMS7.IService.Mobile.Stocktaking.Common;
using SCM.Contract.WMS7.IService.Mobile;
using SCM.Contract.WMS7.IService.Mobile.IService;
using SCM.Contract.WebWork;
using SCM.Contract.WMS7.IService.Delivery;
using System.ServiceModel;
using Microsoft.EntityFrameworkCore;
using System;
using SCM.Contract.Cloud;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class PRIRORIOService : BaseService, IPRIRORIOService, IAppService
    {
        /// <summary>
        /// Work context that every collaborator is resolved from; it is also used later to read the
        /// warehouse id for locks and to resolve the owner cache and base service on demand.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Repository behind every query, page and insert in this class.
        /// </summary>
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Unit of work whose DataContext opens the explicit transaction in CreateShippingOrder and
        /// whose Commit and Reset are called there.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork ;
        private sku_rule _skuRule;
        /// <summary>
        /// Login user cache filled on first use of LoginUser and kept for the lifetime of this
        /// service instance.
        /// </summary>
        DTO_LOGIN_USER_INFO _user;
        DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                // Lazy load: the user context is read only the first time, and later reads return
                // the same object even if the session changes.
                if (_user == null)
                    _user = UserContext.GetLoginUser();
                return _user;
            }
        }
        public UnitOfWork<scmwmsContext> UnitOfWork
        {
            get
            {
                return _unitofWork;
            }
        }

        /// <summary>
        /// The pick methods call ProhibitCommit on this wrap before any processor work, and commit
        /// only once, at the end, through AppServiceCommon.Commit(this).
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap { get => unitOfWorkWrap; }
        private InboundCommonMethod _incommonmethod;

        /// <summary>
        /// 出库服务
        /// </summary>
        OutboundInfoService _outboundInfoService;
        /// <summary>
        /// Warehouse configuration handed to the number generator when a new shipping order id is
        /// produced.
        /// </summary>
        WHConfigQueryDTO _whModel;
        /// <summary>
        /// 单号生成器
        /// </summary>
        NextNumGenService _nextNumberGenService;


        /// <summary>
        /// 入库服务
        /// </summary>
        InboundInfoService _inboundservice;

        /// <summary>
        /// Allocation, pick and stock-up processors are fields, so they are shared by every call on
        /// this instance; AllocateAndPick and StockupComplete set their order, line and detail data
        /// again before each use.
        /// </summary>
        PickProcessor _pickProc;
        AllocationProcessor _allocationProc;
        StockupProcessor _stockupProc;
        /// <summary>
        /// 出库通用方法
        /// </summary>
        OutboundCommonMethod _outboundCommonMethod;

        /// <summary>
        /// Every collaborator is resolved here, once, from the given work context, so all methods
        /// of one instance work through the same repository, unit of work and processor objects.
        /// </summary>
        public PRIRORIOService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _incommonmethod = unity.Resolve<InboundCommonMethod>();
            _outboundInfoService = unity.Resolve<OutboundInfoService>();
            _whModel = unity.Resolve<WHConfigQueryDTO>();
            _nextNumberGenService = unity.Resolve<NextNumGenService>();
            _inboundservice = unity.Resolve<InboundInfoService>();
            _pickProc = unity.Resolve<PickProcessor>();
            _allocationProc = unity.Resolve<AllocationProcessor>();
            _stockupProc = unity.Resolve<StockupProcessor>();
            _outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
        }

        /// <summary>
        /// Returns one page of the receipt list view for the caller's search parameters.
        /// TOTAL_UNRECEIVED_QTY is expected minus received, and rejected quantity is not
        /// subtracted: 100 expected, 40 received and 5 rejected gives 60.
        /// </summary>
        public List<object> GetReceiptOrder(SearchParameters searchParameters)
        {
            List<object> list = new List<object>();
            var data = _repo.GetByPage<v_receipt_list>(searchParameters, "", false).ToList();
            foreach (var item in data.ToList())
            {
                list.Add(new
                {
                    RECEIPT_ID = item.RECEIPT_ID,
                    VENDOR_ID = item.VENDOR_ID,
                    VENDOR_NAME = item.VENDOR_NAME,
                    OWNER_ID = item.OWNER_ID,
                    EXTERNAL_RECEIPT_ID2 = item.EXTERNAL_RECEIPT_ID2,
                    TOTAL_EXPECTED_QTY = item.TOTAL_EXPECTED_QTY,
                    TOTAL_RECEIVED_QTY = item.TOTAL_RECEIVED_QTY,
                    TOTAL_REJECTED_QTY = item.TOTAL_REJECTED_QTY,
                    TOTAL_UNRECEIVED_QTY = item.TOTAL_EXPECTED_QTY - item.TOTAL_RECEIVED_QTY,
                    RECEIPT_STATUS_SC = item.RECEIPT_STATUS_SC,
                    RECEIPT_TYPE_SC = item.RECEIPT_TYPE_SC
                });
            }
            return list;
        }

        /// <summary>
        /// Returns the open lines of one receipt, where EXPECTED_QTY &gt; RECEIVED_QTY, so fully
        /// received lines never appear. An optional text narrows the lines by barcode or SKU id,
        /// and each line gets its SKU's second name and a lot flag taken from its lot template.
        /// </summary>
        public List<object> GetReceiptDetail(string receiptId, string skuId)
        {
            List<object> listview = new List<object>();
            var detail = _repo.GetByQuery<v_receipt_detail_list>(p => p.RECEIPT_ID == receiptId && p.EXPECTED_QTY > p.RECEIVED_QTY, true);
            if (!string.IsNullOrEmpty(skuId))
            {
                // Substring match over all fifteen barcode fields: any barcode record in which one
                // of the fields contains the scanned text adds its SKU to the filter, so short
                // input can match many SKUs.
                var barcodes = _repo.GetByQuery<sku_barcode>(d => d.B_UDF1.Contains(skuId) || d.B_UDF2.Contains(skuId) || d.B_UDF3.Contains(skuId) || d.B_UDF4.Contains(skuId) || d.B_UDF5.Contains(skuId) || d.B_UDF6.Contains(skuId) || d.B_UDF7.Contains(skuId) || d.B_UDF8.Contains(skuId) || d.B_UDF9.Contains(skuId) || d.B_UDF10.Contains(skuId) || d.B_UDF11.Contains(skuId) || d.B_UDF12.Contains(skuId) || d.B_UDF13.Contains(skuId) || d.B_UDF14.Contains(skuId) || d.B_UDF15.Contains(skuId), true);
                var skuids = barcodes.Select(a => a.SKU_ID).ToList();
                // Keeps a line when its SKU came from a barcode hit or when its own SKU_ID
                // contains the text; for example, "123" keeps a line for SKU "A1234" even with no
                // barcode.
                detail = detail.Where(a => skuids.Contains(a.SKU_ID) || a.SKU_ID.Contains(skuId)).ToList();
            }
            // SKU master rows and lot template details for all remaining lines are loaded in two
            // queries and then joined in memory inside the loop, rather than queried per line.
            var skuid = detail.Select(a => a.SKU_ID).ToList();
            var skus = _repo.GetByQuery<sku>(p => skuid.Contains(p.SKU_ID), true);
            var tempids = skus.Select(a => a.LOT_TEMPLATE_ID).ToList();
            var templates = _repo.GetByQuery<lot_template_detail>(p => tempids.Contains(p.LOT_TEMPLATE_ID), true);
            foreach (var item in detail)
            {
                var skuInfo = skus.Where(a => a.SKU_ID == item.SKU_ID).FirstOrDefault();
                // The lot flag is the RF-visible setting of the template's PRODUCE_DATE attribute,
                // and "N" when the SKU's template has no PRODUCE_DATE attribute.
                var skulot = templates.Where(a => a.LOT_TEMPLATE_ID == skuInfo.LOT_TEMPLATE_ID && a.LOT_ATTR_FIELD == "PRODUCE_DATE").FirstOrDefault() == null ? "N" : templates.Where(a => a.LOT_TEMPLATE_ID == skuInfo.LOT_TEMPLATE_ID && a.LOT_ATTR_FIELD == "PRODUCE_DATE").FirstOrDefault().LOT_ATTR_RF_VISIBLE;

                listview.Add(new
                {
                    RECEIPT_ID = item.RECEIPT_ID,
                    RECEIPT_LINE_ID = item.LINE_ID,
                    RECEIPT_STATUS = item.RECEIPT_STATUS_SC,
                    OWNER_ID = item.OWNER_ID,
                    SKU_ID = item.SKU_ID,
                    SKU_NAME = item.SKU_NAME,
                    SKU_NAME2 = skuInfo?.SKU_NAME2,
                    PACK_QTY = item.PACK_QTY,
                    EXPECTED_QTY = item.EXPECTED_QTY,
                    PALLETIZED_QTY = item.PALLETIZED_QTY,
                    RECEIVED_QTY = item.RECEIVED_QTY,
                    REJECTED_QTY = item.REJECTED_QTY,
                    UNRECEIVED_QTY = item.EXPECTED_QTY - item.RECEIVED_QTY,
                    LOT_ATTR01 = item.LOT_ATTR01,
                    SKU_PROPERTY = item.SKU_PROPERTY,
                    PRODUCE_DATE = item.PRODUCE_DATE,
                    lot = skulot
                });
            }
            return listview;
        }

        /// <summary>
        /// Closes every receipt in a comma-separated list. Empty entries are dropped and each id is
        /// wrapped as a one-element object array for InboundInfoService.CloseReceipt, so "R1,,R2"
        /// becomes [["R1"],["R2"]]. The return value is always an empty string; a failure surfaces
        /// only as an exception from the inbound service.
        /// </summary>
        public string CloseReceipt(string receiptIds)
        {
            String result = string.Empty;
            var cRecId = receiptIds.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => new object[] { s }).ToList();
            _inboundservice.CloseReceipt(cRecId);
            return result;
        }

        //获取出库单list
        public List<object> GetShippingOrder(SearchParameters searchParameters)
        {
            // Returns one page of shipping orders in status 15 or 20 whose total picked quantity
            // is still below their total stock-up quantity, each row with a count of distinct SKUs
            // on the order.
            List<object> listview = new List<object>();
            // The requested page is saved and the query is run as page 1 of 9999 rows, because the
            // picked-below-stock-up filter runs in memory after the query. The real page is cut
            // afterwards with Skip and Take: page 2 of size 10 skips 10 filtered rows and takes
            // the next 10. Only the first 9999 rows of the view are ever considered.
            int pageSize = searchParameters.PageInfo.PageSize;
            int pageIndex = searchParameters.PageInfo.CurrentPage;
            searchParameters.PageInfo.PageSize = 9999;//手动取消分页
            searchParameters.PageInfo.CurrentPage = 1;

            var searchConditions = searchParameters.QueryModel.Items;

            // Adds the status condition to the caller's own QueryModel.Items list, so the caller's
            // search parameters are changed by this call, along with the page settings above.
            searchConditions.Add(new ConditionItem { Field = "ORDER_STATUS_SC", Method = QueryMethod.In, Value = new int[] { 15, 20 } });
            var data = _repo.GetByPage<v_shipping_list>(searchParameters, "", false).ToList()
                .Where(a => a.TOTAL_PICKED_QTY < a.TOTAL_STOCKUP_QTY)
                .ToList()
                .Skip((pageIndex - 1) * pageSize)
                .Take(pageSize)
                .ToList();
            var orderIds = data.Select(a => a.SHIPPING_ORDER_ID).ToList();
            // Detail lines for all orders on the page are fetched in one query and grouped per
            // order in the loop.
            var details = _repo.GetByQuery<shipping_order_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true);
            foreach (var item in data)
            {
                // Distinct SKUs across the order's lines: lines for SKUs A, A and B give 2.
                var num = details.Where(a => a.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).Select(s => s.SKU_ID).Distinct().Count();
                listview.Add(new
                {
                    SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID,
                    OWNER_ID = item.OWNER_ID,
                    ORDER_STATUS_SC = item.ORDER_STATUS_SC,
                    ORDER_TYPE_SC = item.ORDER_TYPE_SC,
                    EXTERNAL_ORDER_ID = item.EXTERNAL_ORDER_ID,
                    EXTERNAL_ORDER_ID2 = item.EXTERNAL_ORDER_ID2,
                    TOTAL_ORDER_QTY = item.TOTAL_ORDER_QTY,
                    CUSTOMER_ID = item.CUSTOMER_ID,
                    CUSTOMER_NAME = item.CUSTOMER_NAME,
                    sku_Count = num
                });
            }
            return listview;
        }
        //获取出库订单明细list
        public List<object> GetShippingOrderDetail(string shippingOrderId, string skuId)
        {
            List<object> data = new List<object>();
            // Returns the lines of one shipping order that still have stock-up left to pick
            // (STOCKUP_QTY > PICKED_QTY), optionally narrowed by barcode or SKU text. UNPICKED_QTY
            // is stock-up minus picked: a stock-up of 30 with 12 picked gives 18.
            var details = _repo.GetByQuery<v_shipping_detail_list>(p => p.SHIPPING_ORDER_ID == shippingOrderId && p.STOCKUP_QTY > p.PICKED_QTY, true);
            if (!string.IsNullOrEmpty(skuId))
            {
                // Same substring barcode match as the receipt detail: a SKU joins the filter when
                // any of its fifteen barcode fields contains the text, and a line also stays when
                // its SKU_ID contains the text.
                var barcodes = _repo.GetByQuery<sku_barcode>(d => d.B_UDF1.Contains(skuId) || d.B_UDF2.Contains(skuId) || d.B_UDF3.Contains(skuId) || d.B_UDF4.Contains(skuId) || d.B_UDF5.Contains(skuId) || d.B_UDF6.Contains(skuId) || d.B_UDF7.Contains(skuId) || d.B_UDF8.Contains(skuId) || d.B_UDF9.Contains(skuId) || d.B_UDF10.Contains(skuId) || d.B_UDF11.Contains(skuId) || d.B_UDF12.Contains(skuId) || d.B_UDF13.Contains(skuId) || d.B_UDF14.Contains(skuId) || d.B_UDF15.Contains(skuId), true);
                var skuids = barcodes.Select(a => a.SKU_ID).ToList();
                details = details.Where(a => skuids.Contains(a.SKU_ID) || a.SKU_ID.Contains(skuId)).ToList();
            }
            var skuid = details.Select(a => a.SKU_ID).ToList();
            var skus = _repo.GetByQuery<sku>(p => skuid.Contains(p.SKU_ID), true);
            foreach (var item in details)
            {
                var skuInfo = skus.Where(a => a.SKU_ID == item.SKU_ID).FirstOrDefault();
                data.Add(new
                {
                    SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID,
                    LINE_ID = item.LINE_ID,
                    EXTERNAL_ORDER_ID = item.EXTERNAL_ORDER_ID,
                    OWNER_ID = item.OWNER_ID,
                    CUSTOMER_ID = item.CUSTOMER_ID,
                    CUSTOMER_NAME = item.CUSTOMER_NAME,
                    SKU_ID = item.SKU_ID,
                    SKU_NAME = item.SKU_NAME,
                    SKU_NAME2 = skuInfo?.SKU_NAME2,
                    ORDER_QTY = item.ORDER_QTY,
                    ALLOCATED_QTY = item.ALLOCATED_QTY,
                    PICKED_QTY = item.PICKED_QTY,
                    UOM_ID = item.UOM_ID,
                    STOCKUP_QTY = item.STOCKUP_QTY,
                    UNPICKED_QTY = item.STOCKUP_QTY - item.PICKED_QTY
                });
            }
            return data;

        }
        //获取备货的明细按批次
        public List<object> ShippingStockupDetails(string shippingOrderId)
        {
            // Lists the open stock-up of one shipping order grouped by SKU, location, produce date
            // and order line. Each group's stock-up and picked quantities are summed, and the
            // line's order data, the SKU's second name and both class names are attached.
            List<object> listview = new List<object>();
            var details = _repo.GetByQuery<v_shipping_detail_list>(p => p.SHIPPING_ORDER_ID == shippingOrderId, true);
            var linedetailIds = details.Select(a => a.LINE_ID).Distinct().ToList();
            // An order with no detail lines is rejected before any stock-up is read.
            if (details == null || !details.Any())
            {
                throw new BusinessException(C.R("未找到出库明细行"));
            }
            var detailStockups = _repo.GetByQuery<shipping_stockup_detail>(a => a.SHIPPING_ORDER_ID == shippingOrderId && a.STOCKUP_QTY > a.PICKED_QTY, true);
            // Only stock-up rows with STOCKUP_QTY > PICKED_QTY are grouped, so fully picked rows
            // never produce a group.
            var newStockupDetails = detailStockups.GroupBy(d => new { d.SKU_ID, d.LOC, d.PRODUCE_DATE, d.ORDER_LINE_ID });
            var skuids = detailStockups.Select(a => a.SKU_ID).Distinct().ToList();
            var locs = detailStockups.Select(a => a.LOC).Distinct().ToList();
            var skus = _repo.GetByQuery<sku>(p => skuids.Contains(p.SKU_ID), true);
            #region 返回分类
            // Both class ids of every SKU go into one list so that all class names are read with a
            // single sku_class query.
            var skuClassIds = new List<string>();
            var ll1 = skus.Select(a => a.SKU_CLASS_ID).Distinct().ToList();
            var ll2 = skus.Select(a => a.SKU_CLASS_ID2).Distinct().ToList();
            skuClassIds.AddRange(ll1);
            skuClassIds.AddRange(ll2);
            var skuclassIds = _repo.GetByQuery<sku_class>(n => skuClassIds.Contains(n.SKU_CLASS_ID), true);
            #endregion
            //二次分类汇总获取
            foreach (var item in newStockupDetails)
            {
                decimal? pickdetailstockupqty = 0;
                decimal? pickdetailpickedqty = 0;

                // Undated groups sum only undated rows of the same SKU, location and line. Dated
                // groups compare the date part alone, ignoring the time of day.
                if (!item.Key.PRODUCE_DATE.HasValue)
                {
                    // Example: two undated rows at the same SKU, location and line with stock-up
                    // 10 and picked 4, and stock-up 6 and picked 0, give STOCKUP_QTY 16,
                    // PICKED_QTY 4 and UNPICKED_QTY 12.
                    pickdetailstockupqty = detailStockups.Where(a => (a.SKU_ID == item.Key.SKU_ID && a.LOC == item.Key.LOC && a.ORDER_LINE_ID == item.Key.ORDER_LINE_ID) && !a.PRODUCE_DATE.HasValue).ToList().Sum(p => p.STOCKUP_QTY);
                    pickdetailpickedqty = detailStockups.Where(a => (a.SKU_ID == item.Key.SKU_ID && a.LOC == item.Key.LOC && a.ORDER_LINE_ID == item.Key.ORDER_LINE_ID) && !a.PRODUCE_DATE.HasValue).ToList().Sum(p => p.PICKED_QTY);
                }
                else
                {
                    pickdetailstockupqty = detailStockups.Where(a => (a.SKU_ID == item.Key.SKU_ID && a.LOC == item.Key.LOC && a.ORDER_LINE_ID == item.Key.ORDER_LINE_ID) && (a.PRODUCE_DATE.HasValue && a.PRODUCE_DATE.Value.Date == item.Key.PRODUCE_DATE.Value.Date)).ToList().Sum(p => p.STOCKUP_QTY);
                    pickdetailpickedqty = detailStockups.Where(a => (a.SKU_ID == item.Key.SKU_ID && a.LOC == item.Key.LOC && a.ORDER_LINE_ID == item.Key.ORDER_LINE_ID) && (a.PRODUCE_DATE.HasValue && a.PRODUCE_DATE.Value.Date == item.Key.PRODUCE_DATE.Value.Date)).ToList().Sum(p => p.PICKED_QTY);

                }
                // The order line shown for a group is the detail whose LINE_ID equals the group's
                // ORDER_LINE_ID.
                var shippingDetail = details.Where(a => a.LINE_ID == item.Key.ORDER_LINE_ID).FirstOrDefault();
                var skuClass = skus.Where(a => a.SKU_ID == item.Key.SKU_ID).FirstOrDefault().SKU_CLASS_ID;
                var skuClass2 = skus.Where(a => a.SKU_ID == item.Key.SKU_ID).FirstOrDefault().SKU_CLASS_ID2;
                // A class id with no sku_class row yields a null class name rather than an error.
                var skuClassN = skuclassIds.Where(a => a.SKU_CLASS_ID == skuClass)?.FirstOrDefault()?.SKU_CLASS_NAME;
                var skuClassN2 = skuclassIds.Where(a => a.SKU_CLASS_ID == skuClass2)?.FirstOrDefault()?.SKU_CLASS_NAME;
                listview.Add(new
                {

                    SHIPPING_ORDER_ID = shippingDetail.SHIPPING_ORDER_ID,
                    LINE_ID = shippingDetail.LINE_ID,
                    EXTERNAL_ORDER_ID = shippingDetail.EXTERNAL_ORDER_ID,
                    OWNER_ID = shippingDetail.OWNER_ID,
                    CUSTOMER_ID = shippingDetail.CUSTOMER_ID,
                    CUSTOMER_NAME = shippingDetail.CUSTOMER_NAME,
                    ORDER_QTY = shippingDetail.ORDER_QTY,
                    SKU_ID = shippingDetail.SKU_ID,
                    SKU_NAME = shippingDetail.SKU_NAME,
                    SKU_NAME2 = skus.Where(a => a.SKU_ID == shippingDetail.SKU_ID)?.FirstOrDefault()?.SKU_NAME2,
                    UOM_ID = shippingDetail.UOM_ID,
                    STOCKUP_QTY = pickdetailstockupqty,
                    PICKED_QTY = pickdetailpickedqty,
                    UNPICKED_QTY = pickdetailstockupqty - pickdetailpickedqty,
                    DETAIL_LOC = item.Key.LOC,
                    PRODUCE_DATE = item.Key.PRODUCE_DATE,
                    SKU_CLASS_ID = skuClass,
                    SKU_CLASS_ID2 = skuClass2,
                    SKU_CLASS_NAME = skuClassN,
                    SKU_CLASS_NAME2 = skuClassN2
                });
            }
            return listview;

        }

        /// <summary>
        /// 出库拣货第二级
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        public List<object> GetShippingStockup(string shippingOrderId)
        {
            // Second-level pick list: open stock-up rows grouped by SKU, location and produce date
            // only, without the order line. Each group also gets PIKCABLE_QTY, the available
            // inventory at the same SKU, location and produce date.
            List<object> listview = new List<object>();
            var details = _repo.GetByQuery<v_shipping_detail_list>(p => p.SHIPPING_ORDER_ID == shippingOrderId, true);
            // An order with no detail lines is rejected before stock-up and inventory are read.
            if (!details.Any())
            {
                throw new BusinessException(C.R("未找到出库明细行"));
            }
            var detailStockups = _repo.GetByQuery<shipping_stockup_detail>(a => a.SHIPPING_ORDER_ID == shippingOrderId && a.STOCKUP_QTY > a.PICKED_QTY, true);
            var newStockupDetails = detailStockups.GroupBy(d => new { d.SKU_ID, d.LOC, d.PRODUCE_DATE });
            var skuids = detailStockups.Select(a => a.SKU_ID).Distinct().ToList();
            var locs = detailStockups.Select(a => a.LOC).Distinct().ToList();
            var skus = _repo.GetByQuery<sku>(p => skuids.Contains(p.SKU_ID), true);
            var skuProperties = detailStockups.Select(a => a.SKU_PROPERTY).ToList();
            var produceDate = detailStockups.Select(a => a.PRODUCE_DATE).ToList();
            var skuClassIds2 = skus.Select(a => a.SKU_CLASS_ID2).Distinct().ToList();
            var skuclassIds = _repo.GetByQuery<sku_class>(n => skuClassIds2.Contains(n.SKU_CLASS_ID), true);

            // Inventory is read once, limited to the SKUs and locations of the open stock-up rows
            // and to rows with available quantity above zero; the per-group sums below then filter
            // it in memory.
            var vinventories = _repo.GetByQuery<vinventory>(a => skuids.Contains(a.SKU_ID)
            && (locs.Contains(a.LOC))
            && (a.AVAILABLE_QTY > (decimal?)0),
             true);
            // The SKU list, location list and inventory rows are written to the info log as JSON
            // before grouping.
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("货品：" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(skuids, false));
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("货位：" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(locs, false));
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("库存：" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(vinventories, false));
            foreach (var item in newStockupDetails)
            {
                Quantum.FrameWorkCore.Log.LogEx.LogInfo($"时间PRODUCE_DATE：{item.Key.PRODUCE_DATE}");
                decimal? vinventoryavailableqty = 0;
                decimal? detailstockupqty = 0;
                decimal? detailpickedqty = 0;
                // Declared as a nullable decimal so it can hold the ORDER_LINE_ID of a stock-up
                // row, or null when none matches.
                decimal? orderLineId = 0;
                if (!item.Key.PRODUCE_DATE.HasValue)
                {

                    // Available inventory for an undated group counts only undated inventory rows
                    // at the same SKU and location; for example, two such rows with 7 and 3
                    // available give PIKCABLE_QTY 10.
                    vinventoryavailableqty = vinventories.Where(a => (a.SKU_ID == item.Key.SKU_ID && a.LOC == item.Key.LOC) && !a.PRODUCE_DATE.HasValue).ToList().Sum(q => q.AVAILABLE_QTY);
                    detailstockupqty = detailStockups.Where(a => (a.SKU_ID == item.Key.SKU_ID && a.LOC == item.Key.LOC) && !a.PRODUCE_DATE.HasValue).ToList().Sum(p => p.STOCKUP_QTY);
                    detailpickedqty = detailStockups.Where(a => (a.SKU_ID == item.Key.SKU_ID && a.LOC == item.Key.LOC) && !a.PRODUCE_DATE.HasValue).ToList().Sum(p => p.PICKED_QTY);
                    // The group's order line is taken from its first matching stock-up row. When
                    // one SKU, location and date spans several lines, the quantities are summed
                    // over all of them, but only the first line's order data is returned.
                    orderLineId = detailStockups.Where(a => (a.SKU_ID == item.Key.SKU_ID && a.LOC == item.Key.LOC) && !a.PRODUCE_DATE.HasValue).FirstOrDefault()?.ORDER_LINE_ID;
                }
                else
                {
                    // Dated groups match inventory and stock-up rows on the date part of
                    // PRODUCE_DATE only, so rows from the same day at different times are counted
                    // together.
                    vinventoryavailableqty = vinventories.Where(a => (a.SKU_ID == item.Key.SKU_ID && a.LOC == item.Key.LOC) && (a.PRODUCE_DATE.HasValue && a.PRODUCE_DATE.Value.Date == item.Key.PRODUCE_DATE.Value.Date)).ToList().Sum(q => q.AVAILABLE_QTY);
                    detailstockupqty = detailStockups.Where(a => (a.SKU_ID == item.Key.SKU_ID && a.LOC == item.Key.LOC) && (a.PRODUCE_DATE.HasValue && a.PRODUCE_DATE.Value.Date == item.Key.PRODUCE_DATE.Value.Date)).ToList().Sum(p => p.STOCKUP_QTY);
                    detailpickedqty = detailStockups.Where(a => (a.SKU_ID == item.Key.SKU_ID && a.LOC == item.Key.LOC) && (a.PRODUCE_DATE.HasValue && a.PRODUCE_DATE.Value.Date == item.Key.PRODUCE_DATE.Value.Date)).ToList().Sum(p => p.PICKED_QTY);
                    orderLineId = detailStockups.Where(a => (a.SKU_ID == item.Key.SKU_ID && a.LOC == item.Key.LOC) && (a.PRODUCE_DATE.HasValue && a.PRODUCE_DATE.Value.Date == item.Key.PRODUCE_DATE.Value.Date)).FirstOrDefault()?.ORDER_LINE_ID;

                }
                // The order line is found by both SKU and the line id taken from the stock-up row
                // above.
                var shippingDetail = details.Where(a => a.SKU_ID == item.Key.SKU_ID && a.LINE_ID == orderLineId).FirstOrDefault();
                var skuClass2 = skus.Where(a => a.SKU_ID == item.Key.SKU_ID).FirstOrDefault().SKU_CLASS_ID2;
                var skuClassN2 = skuclassIds.Where(a => a.SKU_CLASS_ID == skuClass2)?.FirstOrDefault()?.SKU_CLASS_NAME;

                var skuInfo = skus.Where(a => a.SKU_ID == item.Key.SKU_ID).FirstOrDefault();
                listview.Add(new
                {

                    SHIPPING_ORDER_ID = shippingDetail.SHIPPING_ORDER_ID,
                    LINE_ID = shippingDetail.LINE_ID,
                    EXTERNAL_ORDER_ID = shippingDetail.EXTERNAL_ORDER_ID,
                    OWNER_ID = shippingDetail.OWNER_ID,
                    CUSTOMER_ID = shippingDetail.CUSTOMER_ID,
                    CUSTOMER_NAME = shippingDetail.CUSTOMER_NAME,
                    ORDER_QTY = shippingDetail.ORDER_QTY,
                    SKU_ID = shippingDetail.SKU_ID,
                    SKU_NAME = shippingDetail.SKU_NAME,
                    SKU_NAME2 = skuInfo?.SKU_NAME2,
                    UOM_ID = shippingDetail.UOM_ID,
                    STOCKUP_QTY = detailstockupqty,
                    PICKED_QTY = detailpickedqty,
                    UNPICKED_QTY = detailstockupqty - detailpickedqty,
                    DETAIL_LOC = item.Key.LOC,
                    PRODUCE_DATE = item.Key.PRODUCE_DATE,
                    PIKCABLE_QTY = vinventoryavailableqty,
                    SKU_CLASS_ID2 = skuClass2,
                    SKU_CLASS_NAME2 = skuClassN2
                });
            }
            return listview;
        }


        //保存备货数据
        public string SavePickShipping(string shippingOrderId, List<RePickDetail> RePickDetails)
        {
            // Picks several lines of one shipping order in one call. It locks every requested
            // line, loads the order, its lines and their open stock-up, and checks every requested
            // quantity before changing anything. It then allocates and picks each entry, closes
            // leftover stock-up when a pick falls short, and commits once.
            String result = string.Empty;
            // Line ids are de-duplicated, so several pick entries for one line lock it once and
            // count once in the existence check below.
            var lineIds = RePickDetails.Select(a => a.LINE_ID).Distinct().ToList();
            UnitOfWorkWrap.ProhibitCommit();
            // One lock manager keyed "Pick" with the order id is set to the warehouse and then
            // re-initialised and locked for each line id in turn, each with the retry-once lock
            // condition.
            using (var lm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Pick", shippingOrderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null, null))
            {
                lm.SetWhId(WMS7.Service.Common.CommonMethod.GetWhGid(_unity));
                foreach (var lineid in lineIds)
                {
                    lm.Init(shippingOrderId, lineid, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null);
                    lm.Lock();
                }
                var shippingOrder = _repo.GetByQuery<shipping_order>(a => a.SHIPPING_ORDER_ID == shippingOrderId, true).FirstOrDefault();
                if (shippingOrder == null)
                {
                    throw new BusinessException(C.R("未找到出库订单"));
                }
                var orderDetails = _repo.GetByQuery<shipping_order_detail>(p => p.SHIPPING_ORDER_ID == shippingOrderId && lineIds.Contains(p.LINE_ID), true);
                if (!orderDetails.Any() || orderDetails.Count != lineIds.Count)
                {
                    throw new BusinessException(C.R("未找到出库明细"));
                }
                // Line ids are converted to nullable decimals so the query can compare them with
                // the nullable ORDER_LINE_ID column.
                var orderLineIds = lineIds.Cast<decimal?>().ToArray();
                var detailStockups = _repo.GetByQuery<shipping_stockup_detail>(a => a.SHIPPING_ORDER_ID == shippingOrderId && orderLineIds.Contains(a.ORDER_LINE_ID) && a.STOCKUP_QTY > a.PICKED_QTY, true);
                if (!detailStockups.Any())
                {
                    throw new BusinessException(C.R("未找到备货明细"));
                }
                var skuids = orderDetails.Select(a => a.SKU_ID).Distinct().ToList();
                var locs = detailStockups.Select(a => a.LOC).Distinct().ToList();
                var skus = _repo.GetByQuery<sku>(p => skuids.Contains(p.SKU_ID), true);
                // All entries are validated before the loop below, so one entry over its limit
                // rejects the whole batch before any allocation or pick starts.
                CheckSavePick(RePickDetails, detailStockups, skus, orderDetails);
                foreach (var pickDetail in RePickDetails)
                {
                    List<shipping_stockup_detail> newStockupDetails = new List<shipping_stockup_detail>();
                    // The stock-up rows for an entry are picked out by SKU, location and date
                    // only; they come from the open stock-up already limited to the requested
                    // lines of this order.
                    if (!pickDetail.PRODUCE_DATE.HasValue)
                    {
                        newStockupDetails = detailStockups.Where(a => (a.SKU_ID == pickDetail.SKU_ID && a.LOC == pickDetail.LOC) && !a.PRODUCE_DATE.HasValue).ToList();
                    }
                    else
                    {
                        newStockupDetails = detailStockups.Where(a => (a.SKU_ID == pickDetail.SKU_ID && a.LOC == pickDetail.LOC) && (a.PRODUCE_DATE.HasValue && a.PRODUCE_DATE.Value.Date == pickDetail.PRODUCE_DATE.Value.Date)).ToList();
                    }
                    var skuClass2 = skus.Where(a => a.SKU_ID == pickDetail.SKU_ID).FirstOrDefault();
                    var orderDetail = orderDetails.Where(a => a.SHIPPING_ORDER_ID == pickDetail.SHIPPING_ORDER_ID && a.LINE_ID == pickDetail.LINE_ID).FirstOrDefault();
                    var newPickQty = pickDetail.PICKED_QTY;
                    // The outstanding quantity is stock-up minus picked minus shipped: a stock-up
                    // of 50, with 10 picked and 5 shipped, leaves 35.
                    var detailUnPickQty = orderDetail.STOCKUP_QTY - orderDetail.PICKED_QTY;
                    var detailOutQty = detailUnPickQty - orderDetail.SHIPPED_QTY;
                    AllocateAndPick(newPickQty, newStockupDetails, shippingOrder, orderDetail);
                    // When the pick is below the outstanding quantity, the remaining stock-up of
                    // this SKU, location and date is closed through StockupComplete; picking 20 of
                    // 35 closes it, while picking 35 leaves it open. This batch path always
                    // applies the rule, unlike PickShipping, where it depends on a flag.
                    if (newPickQty < detailOutQty)
                    {
                        StockupComplete(newStockupDetails, shippingOrder, orderDetail);
                    }
                }
                // The only commit in this method, after every entry has been allocated and picked,
                // so the changes of all entries are saved together.
                AppServiceCommon.Commit(this);
            }
            return result;
        }

        /// <summary>
        /// 检查拣货能力
        /// </summary>
        /// <param name="RePickDetails"></param>
        /// <param name="stockupList"></param>
        /// <param name="skuList"></param>
        /// <param name="shippingDetails"></param>
        public void CheckSavePick(List<RePickDetail> RePickDetails, List<shipping_stockup_detail> stockupList, List<sku> skuList, List<shipping_order_detail> shippingDetails)
        {
            // Checks each requested pick against its order line before SavePickShipping changes
            // anything. For SKUs whose second class is not WYBZCP, the picked quantity may not
            // exceed stock-up minus picked minus shipped; with a stock-up of 50, 10 picked and 5
            // shipped, 36 is rejected and 35 is allowed. SKUs of class WYBZCP may be picked above
            // that amount.
            foreach (var pickDetail in RePickDetails)
            {
                List<shipping_stockup_detail> newStockupDetails = new List<shipping_stockup_detail>();
                if (!pickDetail.PRODUCE_DATE.HasValue)
                {
                    newStockupDetails = stockupList.Where(a => (a.SKU_ID == pickDetail.SKU_ID && a.LOC == pickDetail.LOC) && !a.PRODUCE_DATE.HasValue).ToList();
                }
                else
                {
                    newStockupDetails = stockupList.Where(a => (a.SKU_ID == pickDetail.SKU_ID && a.LOC == pickDetail.LOC) && (a.PRODUCE_DATE.HasValue && a.PRODUCE_DATE.Value.Date == pickDetail.PRODUCE_DATE.Value.Date)).ToList();
                }
                var skuClass2 = skuList.Where(a => a.SKU_ID == pickDetail.SKU_ID).FirstOrDefault();
                var orderDetail = shippingDetails.Where(a => a.SHIPPING_ORDER_ID == pickDetail.SHIPPING_ORDER_ID && a.LINE_ID == pickDetail.LINE_ID).FirstOrDefault();
                var newPickQty = pickDetail.PICKED_QTY;
                var detailUnPickQty = orderDetail.STOCKUP_QTY - orderDetail.PICKED_QTY;
                var detailOutQty = detailUnPickQty - orderDetail.SHIPPED_QTY;
                // The SKU and order line are looked up from the lists passed in, so CheckSavePick
                // relies on the caller having loaded every SKU and line that the entries refer to.
                if (skuClass2.SKU_CLASS_ID2 != ("WYBZCP"))
                {
                    if (newPickQty > detailOutQty)
                    {
                        // The message names the SKU that failed, so the caller sees which entry
                        // stopped the batch.
                        throw new BusinessException(C.R("货品" + skuClass2.SKU_NAME + "为预包装产品拣货量不能大于待拣货量"));
                    }
                }
            }
        }
        //拣货及备货
        public string PickShipping(string shippingOrderId, decimal lineId, String skuId, string loc, decimal qty, string skuClass2, DateTime? productDate, string isCancelStockup)
        {
            // Picks one quantity of one order line at one location and produce date, under a lock
            // on that line. It checks the same outstanding limit as the batch path, then allocates
            // and picks, and closes leftover stock-up only when isCancelStockup is "Y" and the
            // pick is short.
            String result = string.Empty;
            UnitOfWorkWrap.ProhibitCommit();
            // The lock is keyed "Pick" with the line id text alone, not the order id, and is taken
            // once with the retry-once condition.
            using (var lm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Pick", lineId.ToString(), null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null, null))
            {
                lm.SetWhId(WMS7.Service.Common.CommonMethod.GetWhGid(_unity));
                lm.Lock();

                var shippingOrder = _repo.GetByQuery<shipping_order>(a => a.SHIPPING_ORDER_ID == shippingOrderId, true).FirstOrDefault();
                if (shippingOrder == null)
                {
                    throw new BusinessException(C.R("未找到出库订单"));
                }
                var orderDetail = _repo.GetByQuery<shipping_order_detail>(p => p.SHIPPING_ORDER_ID == shippingOrderId && p.LINE_ID == lineId, true).FirstOrDefault();
                if (orderDetail == null)
                {
                    throw new BusinessException(C.R("未找到出库明细行"));
                }
                // Open stock-up rows for exactly this order, line, location and SKU; the
                // produce-date filter below narrows them by date part, or to undated rows when no
                // date is given.
                var detailStockups = _repo.GetByQuery<shipping_stockup_detail>(a => a.SHIPPING_ORDER_ID == shippingOrderId && a.ORDER_LINE_ID == (decimal?)lineId && a.LOC == loc && a.SKU_ID == skuId && a.STOCKUP_QTY > a.PICKED_QTY, true);
                var newStockupDetails = new List<shipping_stockup_detail>();
                if (!productDate.HasValue)
                {
                    newStockupDetails = detailStockups.Where(a => !a.PRODUCE_DATE.HasValue).ToList();
                }
                else
                {
                    newStockupDetails = detailStockups.Where(a => (a.PRODUCE_DATE.HasValue && a.PRODUCE_DATE.Value.Date == productDate.Value.Date)).ToList();
                }
                // Nothing to pick at that location and date stops the call before any processor
                // runs.
                if (newStockupDetails == null || !newStockupDetails.Any())
                {
                    throw new BusinessException(C.R("未找到备货明细"));
                }
                // The SKU is read for the order's owner so that its second class decides whether
                // the outstanding limit applies.
                var skus = _repo.GetByQuery<sku>(p => p.SKU_ID == skuId && p.OWNER_ID == shippingOrder.OWNER_ID, true).FirstOrDefault();
                var ss = orderDetail.STOCKUP_QTY - orderDetail.PICKED_QTY;
                // Outstanding quantity for the line: stock-up minus picked minus shipped, for
                // example 40 - 15 - 5 = 20.
                var outqty = ss - orderDetail.SHIPPED_QTY;
                if (skus.SKU_CLASS_ID2 != "WYBZCP")
                {
                    if (qty > outqty)
                    {
                        throw new BusinessException(C.R("拣货量不能大于待拣货量"));
                    }
                }
                AllocateAndPick(qty, newStockupDetails, shippingOrder, orderDetail);
                // Leftover stock-up is closed only on request and only for a short pick: with 20
                // outstanding, picking 12 with "Y" closes it, while picking 20 with "Y", or any
                // quantity without "Y", leaves it open.
                if (isCancelStockup == "Y")
                {
                    if (qty < outqty)
                    {
                        StockupComplete(newStockupDetails, shippingOrder, orderDetail);
                    }
                }
                // The commit block set by ProhibitCommit is reset right before the single commit
                // at the end.
                UnitOfWorkWrap.ResetCommit();
                AppServiceCommon.Commit(this);
            }
            return result;
        }


        /// <summary>
        /// Allocates qty of the order line from its stock-up rows (each row's open STOCKUP_QTY - PICKED_QTY in turn) and
        /// picks it at once, then books the picked quantity on the stock-up rows (as BaseInfoService.151's pick by stock-up
        /// does). Saving is left to the caller's commit.
        /// </summary>
        private void AllocateAndPick(decimal? qty, List<shipping_stockup_detail> stockupList, shipping_order order, shipping_order_detail orderDetail)
        {
            // A null quantity becomes 0, so no stock-up entries are built and the processors run
            // on an empty list.
            var needQty = qty ?? 0;
            var stockups = new List<SCM.WMS7.DTO.Api.ShippingWaveStockupDTO>();
            foreach (var l in stockupList)
            {
                // Rows are used in list order, each giving at most its open quantity until the
                // request is met: open rows of 8 and 5 with a request of 10 give takes of 8 and 2.
                // A request larger than all open rows takes every open row fully and leaves the
                // rest unassigned.
                if (needQty <= 0) break;
                var take = Math.Min(CommonMethod.GetDecValue(l.STOCKUP_QTY - l.PICKED_QTY), needQty);
                needQty -= take;
                stockups.Add(new SCM.WMS7.DTO.Api.ShippingWaveStockupDTO() { OWNER_ID = l.OWNER_ID, SHIPPING_ORDER_ID = l.SHIPPING_ORDER_ID, LINE_ID = l.LINE_ID, ORDER_LINE_ID = orderDetail.LINE_ID, SKU_ID = l.SKU_ID, PICKED_QTY = take, IsPLU = false, LOC = l.LOC, LPN_ID = l.LPN_ID });
            }
            // The allocation processor is set to this order and line with no existing pick
            // details, and the stock-up processor builds pick details from the stock-up entries
            // against the allocation's line; allocation then runs on those pick details.
            _allocationProc.SetProcessData(order.SHIPPING_ORDER_ID, orderDetail.LINE_ID, (List<shipping_pick_detail>)null);
            _stockupProc.SetProcessData(_allocationProc.Detail);
            _allocationProc.ManualExceute(_stockupProc.GeneratePickDetail(stockups));
            // The shared pick processor is told not to update the wave and not to treat the line
            // as stock-up driven, and to ignore status, before it is given the allocation result
            // and executed on the allocated pick details.
            _pickProc.UpdateWave = false;
            _pickProc.HasStockup = false;
            _pickProc.IgnoreStatus();
            _pickProc.SetProcessData(_allocationProc.Order, _allocationProc.Detail, null);
            _pickProc.ManualExceute(_allocationProc.PickDetails);
            // The quantity booked back to stock-up is the total that the pick step actually
            // recorded, with a null total treated as 0, not the requested quantity.
            var pickedQty = _pickProc.PickDetails.Sum(s => s.PICKED_QTY) ?? 0;
            // The stock-up processor is re-pointed at the line as updated by the pick step and
            // given the same stock-up entries, then executed with the picked total so the rows'
            // picked quantities follow the pick.
            _stockupProc.SetProcessData(_pickProc.Detail, null, true, true, true, true, true, true);
            _stockupProc.SetStockup(stockups);
            _stockupProc.Exceute(pickedQty);
        }

        /// <summary>
        /// The owner's outbound process setting for the order type (as JALROTORService.GetOptionSettting).
        /// </summary>
        private owner_op_setting GetOptionSettting(string ownerId, string orderType)
        {
            // Reads the owner's process settings from the owner cache. An owner with no settings,
            // or with none for this order type, stops order creation with a message naming the
            // owner and type.
            var settings = _unity.Resolve<CacheOwnerInfo>().GetOwnerOpSettings(ownerId);
            if (settings == null || !settings.Any())
            {
                throw new BusinessException("货主没有维护出库流程");
            }
            // The first setting whose order type matches is used when several exist.
            return settings.FirstOrDefault(n => n.ORDER_TYPE_SC == orderType) ?? throw new BusinessException($"货主流程：{ownerId},订单类型：{orderType}，流程未维护");
        }

        /// <summary>
        /// A new manual order of the type for the owner and customer, numbered from SHIPPING_ORDER with the owner's prefix
        /// (as JALROTORService.GetShippingorderEditDTO without the target warehouse).
        /// </summary>
        private ShippingOrderEditDTO GetShippingorderEditDTO(owner owner, customer customer, string orderType)
        {
            // Starts every order as new, manually entered, owned and SKU-owned by the owner, with
            // created, requested ship and requested arrival dates all set to now. Customer fields
            // are copied only when a customer is given.
            var order = new ShippingOrderEditDTO();
            order.ORDER_TYPE_SC = orderType;
            order.ORDER_FROM_SC = nameof(OrderFrom.FromManual);
            order.ORDER_STATUS_SC = OrderStatus.New.ToString();
            order.SKU_OWNER_ID = owner.OWNER_ID;
            order.OWNER_ID = owner.OWNER_ID;
            order.CREATED_DATE = DateTime.Now;
            order.REQUEST_SHIP_DATE = DateTime.Now;
            order.REQUEST_ARRIVAL_DATE = DateTime.Now;
            // The order id is the owner's ASN_ALPHA_PREFIX followed by the next number of the
            // SHIPPING_ORDER sequence for this warehouse; a prefix "AB" and a next number "000123"
            // give "AB000123".
            order.SHIPPING_ORDER_ID = string.Concat(owner.ASN_ALPHA_PREFIX, NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER", _whModel));
            // An id that already exists as a shipping order stops creation instead of overwriting
            // that order.
            if (_repo.GetByID<shipping_order>(order.SHIPPING_ORDER_ID) != null)
            {
                throw new BusinessException($"订单：{order.SHIPPING_ORDER_ID}，已存在，不能再次创建");
            }
            if (customer != null)
            {
                order.CUSTOMER_ID = customer.CUSTOMER_ID;
                order.CUSTOMER_NAME = customer.CUSTOMER_NAME;
                order.CUSTOMER_ADDRESS = customer.CUSTOMER_ADDRESS;
                order.CUSTOMER_CITY = customer.CUSTOMER_CITY;
                order.CUSTOMER_STATE = customer.CUSTOMER_STATE;
                order.CUSTOMER_COUNTY = customer.CUSTOMER_COUNTY;
                order.CUSTOMER_CONTACT = customer.CUSTOMER_CONTACT1;
                order.CUSTOMER_EMAIL = customer.CUSTOMER_EMAIL1;
                order.CUSTOMER_FAX = customer.CUSTOMER_FAX1;
                order.CUSTOMER_GROUP = customer.CUSTOMER_GROUP;
            }
            return order;
        }

        /// <summary>
        /// 备货完成
        /// </summary>
        /// <param name="stockupList"></param>
        public void StockupComplete(List<shipping_stockup_detail> stockupList, shipping_order order, shipping_order_detail orderDetail)
        {
            // Closes the leftover stock-up rows of one order line. The shared stock-up processor
            // is set to the order and line, only rows still in New or PartStockup are handed to
            // it, and UpdateAndCancel runs only when at least one such row exists, so a list of
            // finished rows changes nothing.
            List<shipping_stockup_detail> newStockupDetail = new List<shipping_stockup_detail>();
            _stockupProc.SetOrderData(order.SHIPPING_ORDER_ID, null, false, true);
            _stockupProc.SetDetailData(order.SHIPPING_ORDER_ID, orderDetail.LINE_ID, null);
            foreach (var item in stockupList)
            {
                if (item.STOCKUP_STATUS_SC == OrderStockupStatus.New || item.STOCKUP_STATUS_SC == OrderStockupStatus.PartStockup)
                {
                    newStockupDetail.Add(item);
                }
            }
            if (newStockupDetail.Count() > 0)
            {
                _stockupProc.SetStockupDetails(newStockupDetail);
                _stockupProc.UpdateAndCancel();
            }
        }
        #region
        public List<ShippingPickDetailQueryDTO> AddPickMoreDetails(List<ShippingPickDetailQueryDTO> pickDetails, decimal addqty)
        {
            return pickDetails;
        }
        #endregion


        #region 通用



        //货品分类
        public List<SkuClassQueryDTO> GetSkuClassListByPage(SearchParameters search)
        {
            // Returns one page of SKU classes for the search parameters, mapped to query DTOs.
            var listDb = _repo.GetByPage<sku_class>(search, "", false);

            var list = listDb.ToList();
            var WmsMaps = WmsAutoMapper.Mapper.Map<List<sku_class>, List<SkuClassQueryDTO>>(list);
            return WmsMaps;
        }
        /// <summary>
        /// 二级
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <param name="skuclassId"></param>
        /// <returns></returns>
        public object GetInvs(SearchParameters searchParameters, List<string> skuclassId)
        {
            // Pages inventory for the search parameters, after replacing any SKU_ID condition with
            // a list of SKU ids built from barcodes, the typed text and the chosen classes. It
            // returns an object holding the page rows and the total count.
            List<object> data = new List<object>();
            object list = new object();
            var searchConditions = searchParameters.QueryModel.Items;
            #region 获取关键词过滤后货品
            // The SKU_ID condition's value is taken out and removed from the conditions, and every
            // IsNotNull condition is dropped with it, so neither reaches the inventory query
            // directly.
            string skuId = searchConditions.Where(a => a.Field == "SKU_ID")?.FirstOrDefault() == null ? "" : searchConditions.Where(a => a.Field == "SKU_ID")?.FirstOrDefault().Value.ToString();
            searchParameters.QueryModel.Items = searchConditions.Where(a => a.Field != "SKU_ID" && a.Method != QueryMethod.IsNotNull).ToList();

            List<string> skuidlist = new List<string>();
            //尝试获取条码
            if (!string.IsNullOrEmpty(skuId) || skuclassId.Count() > 0)
            {

                //货品和货品条码
                if (!string.IsNullOrEmpty(skuId))
                {
                    // Unlike the receipt and shipping detail filters, barcodes here must equal the
                    // text exactly in one of the fifteen fields.
                    var barcodes = _repo.GetByQuery<sku_barcode>(d => d.B_UDF1 == skuId || d.B_UDF2 == skuId || d.B_UDF3 == skuId || d.B_UDF4 == skuId || d.B_UDF5 == skuId || d.B_UDF6 == skuId || d.B_UDF7 == skuId || d.B_UDF8 == skuId || d.B_UDF9 == skuId || d.B_UDF10 == skuId || d.B_UDF11 == skuId || d.B_UDF12 == skuId || d.B_UDF13 == skuId || d.B_UDF14 == skuId || d.B_UDF15 == skuId, true);
                    var barcodeSkuids = barcodes.Select(a => a.SKU_ID).ToList();
                    //货品搜索结果
                    skuidlist.AddRange(barcodeSkuids);
                    // The raw text is added as a SKU id as well, so a typed SKU id matches even
                    // without a barcode, and duplicates are removed.
                    skuidlist.Add(skuId);
                    skuidlist = skuidlist.Distinct().ToList();
                }
                //货品分类及货品分类2
                if (skuclassId.Count() > 0)
                {
                    // Class filtering uses only SKU_CLASS_ID, not the second class.
                    var skuident = _repo.GetByQuery<sku>(d => skuclassId.Contains(d.SKU_CLASS_ID), true).Select(a => a.SKU_ID).ToList();
                    if (skuidlist.Any())
                    {
                        // With both text and classes, only SKUs found by both remain: text giving
                        // {A, B} and classes giving {B, C} leaves {B}. With classes alone, the
                        // class SKUs are used as they are.
                        skuidlist = skuidlist.Intersect(skuident).ToList();
                    }
                    else
                    {
                        skuidlist.AddRange(skuident);
                    }

                }
                // The combined id list is added as a single Includes condition on SKU_ID; this
                // happens only when text or classes were supplied, otherwise inventory is paged
                // without a SKU filter.
                searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "SKU_ID", Method = QueryMethod.Includes, Value = skuidlist.ToArray() });
            }
            #endregion
            // A total count is requested so it can be read from PageInfo.TotalCount for the count
            // field of the result.
            searchParameters.PageInfo.IsGetTotalCount = true;
            var data1 = _repo.GetByPage<vinventory>(searchParameters, "", false);
            foreach (var item in data1.ToList())
            {
                data.Add(new
                {
                    SKU_ID = item.SKU_ID,
                    SKU_NAME = item.SKU_NAME,
                    SKU_NAME2 = item.SKU_NAME2,
                    LOC = item.LOC,
                    INV_QTY = item.INV_QTY,
                    AVAILABLE_QTY = item.AVAILABLE_QTY,
                    ALLOCATED_QTY = item.ALLOCATED_QTY,
                    HOLD_QTY = item.HOLD_QTY,
                    PRODUCE_DATE = item.PRODUCE_DATE
                });
            }
            list = new { data = data, count = searchParameters.PageInfo.TotalCount };
            return list;
        }

        //获取出库单类型
        public List<object> GetShippingOrderType()
        {
            // Returns the active shipping order types from the system code table, in SEQ_NO order,
            // with Chinese and English descriptions.
            List<object> listview = new List<object>();
            var lot = _repo.GetByQuery<sys_code_detail>(a => a.SYS_CODE_TYPE == "ShippingOrderType" && a.IS_ACTIVE == "Y", true).OrderBy(o => o.SEQ_NO).ToList();
            foreach (var item in lot)
            {
                listview.Add(new
                {
                    SYS_CODE_TYPE = item.SYS_CODE_TYPE,
                    SYS_CODE = item.SYS_CODE,
                    SEQ_NO = item.SEQ_NO,
                    SYS_CODE_DESCR_CH = item.SYS_CODE_DESCR_CH,
                    SYS_CODE_DESCR_EN = item.SYS_CODE_DESCR_EN
                });
            }
            return listview;
        }

        /// <summary>
        /// Looks up SKUs of one owner by exact barcode match or by SKU id, and returns each with
        /// its pack, weight units and stock totals summed across all inventory rows for that SKU.
        /// </summary>
        public List<object> GetShippingSku(string skuId, string ownerId)
        {
            List<object> listview = new List<object>();
            var skuBarcodes = _repo.GetByQuery<sku_barcode>(d => d.OWNER_ID == ownerId && (d.B_UDF1 == skuId || d.B_UDF2 == skuId || d.B_UDF3 == skuId || d.B_UDF4 == skuId || d.B_UDF5 == skuId || d.B_UDF6 == skuId || d.B_UDF7 == skuId || d.B_UDF8 == skuId || d.B_UDF9 == skuId || d.B_UDF10 == skuId || d.B_UDF11 == skuId || d.B_UDF12 == skuId || d.B_UDF13 == skuId || d.B_UDF14 == skuId || d.B_UDF15 == skuId), true);
            var barcodeSkuids = skuBarcodes.Select(a => a.SKU_ID).ToList();
            var skus = _repo.GetByQuery<sku>(d => d.OWNER_ID == ownerId && d.IS_ACTIVE == "Y" && d.SKU_ID == skuId || barcodeSkuids.Contains(d.SKU_ID), true);
            var skuids = skus.Select(a => a.SKU_ID).Distinct().ToList();
            var vintories = _repo.GetByQuery<vinventory>(a => skuids.Contains(a.SKU_ID), true);
            foreach (var item in skus)
            {
                // Totals are summed over every inventory row of the SKU at all locations and lots:
                // rows with 4 and 6 available give AVAILABLE_QTY 10.
                var availableQty = vintories.Where(a => a.SKU_ID == item.SKU_ID).ToList().Sum(s => s.AVAILABLE_QTY);
                var invQty = vintories.Where(a => a.SKU_ID == item.SKU_ID).ToList().Sum(s => s.INV_QTY);
                listview.Add(new
                {
                    SKU_ID = item.SKU_ID,
                    SKU_NAME = item.SKU_NAME,
                    PACK_ID = item.PACK_ID,
                    GROSS_WGT_UOM = item.GROSS_WGT_UOM,
                    NET_WGT_UOM = item.NET_WGT_UOM,
                    TARE_WGT_UOM = item.TARE_WGT_UOM,
                    SKU_NAME2 = item.SKU_NAME2,
                    AVAILABLE_QTY = availableQty,
                    INV_QTY = invQty
                });
            }
            return listview;
        }

        //货主
        public List<owner> GetOnwer()
        {
            // Returns all active owners and throws when there are none; CreateShippingOrder relies
            // on this to take the first owner as its fallback.
            var owners = _repo.GetByQuery<owner>(a => a.IS_ACTIVE == "Y", true).ToList();
            if (!owners.Any())
            {
                throw new BusinessException("没有可用的货主信息");
            }
            return owners;
        }

        /// <summary>
        /// Returns all active customers, possibly none; CreateShippingOrder takes the first as a
        /// fallback customer.
        /// </summary>
        public List<customer> GetCustomer()
        {
            var customers = _repo.GetByQuery<customer>(a => a.IS_ACTIVE == "Y", true).ToList();
            return customers;
        }

        /// <summary>
        /// Returns the active customer with exactly this id, as a list of zero or one expected
        /// rows.
        /// </summary>
        public List<customer> GetUserCustomer(string customerId)
        {
            var customers = _repo.GetByQuery<customer>(a => a.IS_ACTIVE == "Y" && a.CUSTOMER_ID == customerId, true).ToList();
            return customers;
        }
        #endregion

        /// <summary>
        /// Carries the lines, lot rows and UDF rows built for one new order; GetShippingOrderDetail
        /// adds one entry to each list per input line, in the same order.
        /// </summary>
        public class AllShippingOrderDetails
        {
            public List<shipping_order_detail> details { get; set; }
            public List<shipping_detail_lot> detailLots { get; set; }
            public List<shipping_detail_udf> detailUdfs { get; set; }
        }




        /// <summary>
        /// 生成出库订单行信息
        /// </summary>
        /// <param name="shippingorderEditDTO"></param>
        /// <param name="orderDetails"></param>
        /// <returns></returns>
        public AllShippingOrderDetails GetShippingOrderDetail(ShippingOrderEditDTO shippingorderEditDTO, List<ShippingOrderDetail> orderDetails)
        {
            // Builds the order's line, lot and UDF rows from the input SKU quantities. Each line
            // is checked for an active SKU and a pack with an EA unit, quantities are converted to
            // that base unit, and weight, volume and amount totals are derived from the SKU
            // master. Any invalid line throws, and no rows are returned for that order.
            var _cacheOwner = _unity.Resolve<CacheOwnerInfo>();
            BaseService baseService = _unity.Resolve<BaseService>();
            var _skuPackService = _unity.Resolve<SCM.WMS7.Service.IService.ISkuPackService>();

            List<shipping_order_detail> saveDetail = new List<shipping_order_detail>();////最终入库的明细
            List<ShippingOrderDetailEditDTO> details = new List<ShippingOrderDetailEditDTO>();

            AllShippingOrderDetails allShippingOrderDetails = new AllShippingOrderDetails();

            // First pass: each input line becomes an edit DTO that carries the order id, owner,
            // status, SKU and ordered quantity.
            foreach (var item in orderDetails)
            {
                ShippingOrderDetailEditDTO shippingOrderDetailEditDTO = new ShippingOrderDetailEditDTO();
                shippingOrderDetailEditDTO.SHIPPING_ORDER_ID = shippingorderEditDTO.SHIPPING_ORDER_ID;
                shippingOrderDetailEditDTO.OWNER_ID = shippingorderEditDTO.OWNER_ID;
                shippingOrderDetailEditDTO.SKU_OWNER_ID = shippingorderEditDTO.OWNER_ID;
                shippingOrderDetailEditDTO.ORDER_STATUS_SC = shippingorderEditDTO.ORDER_STATUS_SC;
                shippingOrderDetailEditDTO.SKU_ID = item.SKU_ID;
                shippingOrderDetailEditDTO.ORDER_QTY = item.QTY;
                details.Add(shippingOrderDetailEditDTO);
            }
            var skuids = orderDetails.Select(a => a.SKU_ID).ToList();
            // SKUs and SKU rules of the owner are loaded into the owner cache up front, so the
            // per-line GetSku and GetSkuRule calls below read from the cache.
            _cacheOwner.AddSkus(shippingorderEditDTO.OWNER_ID, skuids.ToArray());
            _cacheOwner.AddSkuRules(shippingorderEditDTO.OWNER_ID, skuids.ToArray());
            _skuPackService.Register2(details.Where(w => !string.IsNullOrEmpty(w.PACK_ID)).Select(s => s.PACK_ID).Distinct().ToList());

            List<shipping_order_detail> stockUpDetails = new List<shipping_order_detail>();
            List<shipping_detail_lot> shippingDetailLot = new List<shipping_detail_lot>();
            List<shipping_detail_udf> shippingDetailUdf = new List<shipping_detail_udf>();
            int i = 1;
            foreach (var detail in details)
            {
                //行记录自动生成--从1开始
                if (detail.LINE_ID == 0)
                {
                    // Lines with no id are numbered 1, 2, 3 and so on in input order.
                    detail.LINE_ID = i++;
                }
                shipping_order_detail addModel = new shipping_order_detail();
                // A SKU missing from the owner's cache, or marked inactive, stops the whole order
                // with a message naming the SKU.
                var skuInfo = _cacheOwner.GetSku(shippingorderEditDTO.OWNER_ID, detail.SKU_ID, false);
                if (skuInfo != null)
                {
                    if (skuInfo.IS_ACTIVE == "N")
                    {
                        throw new BusinessException(detail.SKU_ID + C.R("货品未启用"));
                    }
                }
                else
                {
                    throw new BusinessException(detail.SKU_ID + C.R("货品不存在"));
                }
                detail.SKU_NAME = skuInfo.SKU_NAME;
                detail.PACK_ID = skuInfo.PACK_ID;

                //包装required
                if (string.IsNullOrEmpty(detail.PACK_ID))
                {
                    throw new BusinessException(detail.PACK_ID + C.R("包装不存在"));
                }
                _skuPackService.Init(detail.PACK_ID);
                if (_skuPackService.HasPack == false)
                {
                    throw new BusinessException(detail.PACK_ID + C.R("包装不存在"));
                }
                if (_skuPackService.EAPack == null)
                {
                    throw new BusinessException(C.R("包装单位不存在"));
                }
                // The EA unit is used as both the base unit and the order unit, so every line is
                // ordered in base units.
                var ea_uom = _skuPackService.EAPack.UOM_ID;
                var skuRules = _cacheOwner.GetSkuRule(detail.SKU_OWNER_ID, detail.SKU_ID);
                detail.ROTATION_RULE_ID = skuRules.ROTATION_RULE_ID;
                detail.PREALLOCATE_RULE_ID = skuRules.PREALLOCATE_RULE_ID;
                detail.ALLOCATE_RULE_ID = skuRules.ALLOCATE_RULE_ID;
                detail.EA_UOM_ID = ea_uom;
                detail.UOM_ID = ea_uom;

                var packdetail = _skuPackService.GetPackByUom(detail.UOM_ID);
                if (packdetail == null)
                {
                    throw new Exception(C.R("包装维护有误"));
                }
                // The ordered quantity is multiplied by the pack quantity of the order unit: 3
                // with a pack quantity of 1 stays 3, while 3 with 12 becomes 36.
                var pack_qty = packdetail.PACK_QTY.Value;
                detail.PACK_QTY = pack_qty;
                detail.ORDER_QTY = detail.ORDER_QTY * pack_qty;
                // ORIGINAL_QTY is filled from the converted order quantity only when it is unset
                // and the order quantity is positive; a zero or negative order quantity leaves it
                // unset.
                if (detail.ORIGINAL_QTY == default(decimal) || detail.ORIGINAL_QTY == null)
                {
                    if (detail.ORDER_QTY > 0)
                    {
                        detail.ORIGINAL_QTY = detail.ORDER_QTY;
                    }
                }
                detail.LENGTH = skuInfo.LENGTH;
                detail.WIDTH = skuInfo.WIDTH;
                detail.HEIGHT = skuInfo.HEIGHT;
                detail.VOLUME = skuInfo.VOLUME;
                detail.GROSS_WGT = skuInfo.GROSS_WGT;
                detail.NET_WGT = skuInfo.NET_WGT;

                // Totals scale the unit values by the converted quantity: a gross weight of 0.5 on
                // 36 units gives 18. A missing sale price counts as 0, so TOTAL_AMOUNT becomes 0.
                detail.TOTAL_GROSS_WGT = detail.GROSS_WGT * detail.ORDER_QTY;
                detail.TOTAL_NET_WGT = detail.NET_WGT * detail.ORDER_QTY;
                detail.TOTAL_VOLUME = detail.VOLUME * detail.ORDER_QTY;
                detail.UNIT_PRICE = skuInfo.sku_rule.SALE_PRICE;
                detail.TOTAL_AMOUNT = detail.UNIT_PRICE.GetValueOrDefault() * detail.ORDER_QTY;

                detail.EXTERNAL_ORDER_ID = shippingorderEditDTO.EXTERNAL_ORDER_ID;
                // The same DTO is mapped into the line, lot and UDF entities. The lot row also
                // gets the outbound ("OT") default lot attributes for the line's owner and SKU.
                WmsAutoMapper.Mapper.Map(detail, addModel);
                baseService.AutoFillModelData(addModel);
                CommonMethod.ConvertNULL(addModel, true);
                stockUpDetails.Add(addModel);
                shipping_detail_lot _lot = new shipping_detail_lot();
                WmsAutoMapper.Mapper.Map(detail, _lot);
                CommonMethod.SetLotAttrDefault(_unity, _lot, "OT", addModel.SKU_OWNER_ID, addModel.OWNER_ID, addModel.SKU_ID);
                baseService.AutoFillModelData(_lot);
                shippingDetailLot.Add(_lot);
                shipping_detail_udf _udf = new shipping_detail_udf();
                WmsAutoMapper.Mapper.Map(detail, _udf);
                baseService.AutoFillModelData(_udf);
                shippingDetailUdf.Add(_udf);

            }
            allShippingOrderDetails.details = stockUpDetails;
            allShippingOrderDetails.detailLots = shippingDetailLot;
            allShippingOrderDetails.detailUdfs = shippingDetailUdf;
            return allShippingOrderDetails;
        }

        /// <summary>
        /// 创建出库单入口--模拟批量导入
        /// </summary>
        /// <param name="orderType"></param>
        /// <param name="orderDetails"></param>
        /// <returns></returns>
        public string CreateShippingOrder(string orderType, List<ShippingOrderDetail> orderDetails)
        {
            // Creates a manual shipping order of the given type for the user's default owner and
            // customer. The process settings are checked first, then the header, trade partner,
            // transport and UDF rows, the lines and the process rows are built in memory, and
            // everything is inserted in one transaction. Any failure is rethrown as a
            // BusinessException with the original message; the return value is always an empty
            // string.
            String result = string.Empty;
            var whmodel = _unity.Resolve<WHConfigQueryDTO>();
            var baseService = _unity.Resolve<BaseService>();
            var _cacheOwner = _unity.Resolve<CacheOwnerInfo>();
            // The owner is the user's default owner right when one is set, otherwise the first
            // active owner.
            var ownerId = UserContext.GetLoginUser().GetListOwnerRight()?.Find(x => x.IS_DEFAULT == "Y")?.OWNER_ID;

            owner owner = GetOnwer().FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(ownerId))
            {
                owner = GetOnwer().Where(a => a.OWNER_ID == ownerId).FirstOrDefault();
            }
            // The customer is the user's default customer right when it is an active customer,
            // otherwise the first active customer, which may be null when none exist.
            customer customer = GetUserCustomer(UserContext.GetLoginUser().GetListCustomerRight()?.Find(x => x.IS_DEFAULT == "Y")?.CUSTOMER_ID).FirstOrDefault();
            if (customer == null)
            {
                customer = GetCustomer().FirstOrDefault();
            }
            // The process setting is checked before the order number is generated and before any
            // row is built, so an unconfigured order type stops the call early.
            var opSetting = GetOptionSettting(owner.OWNER_ID, orderType);
            ShippingOrderEditDTO _shippingorderEditDTO = GetShippingorderEditDTO(owner, customer, orderType);
            shipping_order shippingorder = new shipping_order();
            WmsAutoMapper.Mapper.Map(_shippingorderEditDTO, shippingorder);
            baseService.AutoFillModelData(shippingorder);
            CommonMethod.ConvertNULL(shippingorder, true);
            shipping_trade_partner shippingTradePartner = new shipping_trade_partner();
            WmsAutoMapper.Mapper.Map(_shippingorderEditDTO, shippingTradePartner);
            baseService.AutoFillModelData(shippingTradePartner);
            CommonMethod.ConvertNULL(shippingTradePartner, true);
            shipping_transport shippingTransport = new shipping_transport();
            WmsAutoMapper.Mapper.Map(_shippingorderEditDTO, shippingTransport);
            baseService.AutoFillModelData(shippingTransport);
            CommonMethod.ConvertNULL(shippingTransport, true);
            shipping_udf shippingUdf = new shipping_udf();
            WmsAutoMapper.Mapper.Map(_shippingorderEditDTO, shippingUdf);
            baseService.AutoFillModelData(shippingUdf);
            CommonMethod.ConvertNULL(shippingUdf, true);
            AllShippingOrderDetails allDetails = GetShippingOrderDetail(_shippingorderEditDTO, orderDetails);
            List<shipping_order_detail> stockUpDetails = allDetails.details;
            List<shipping_detail_lot> shippingDetailLot = allDetails.detailLots;
            List<shipping_detail_udf> shippingDetailUdf = allDetails.detailUdfs;
            // Header totals are sums over the built lines; lines of 36 and 10 units give
            // TOTAL_ORDER_QTY 46, and SKU_COUNT counts distinct SKUs.
            shippingorder.TOTAL_AMOUNT = stockUpDetails.Sum(s => s.TOTAL_AMOUNT);
            shippingorder.TOTAL_ORDER_QTY = stockUpDetails.Sum(s => s.ORDER_QTY);
            shippingorder.TOTAL_GROSS_WGT = stockUpDetails.Sum(s => s.TOTAL_GROSS_WGT);
            shippingorder.TOTAL_VOLUME = stockUpDetails.Sum(s => s.TOTAL_VOLUME);
            shippingorder.TOTAL_NET_WGT = stockUpDetails.Sum(s => s.TOTAL_NET_WGT);
            shippingorder.SKU_COUNT = stockUpDetails.Select(a => a.SKU_ID).Distinct().Count();
            shippingorder.TOTAL_ORIGINAL_QTY = stockUpDetails.Sum(s => s.ORIGINAL_QTY);
            // Process rows are generated as of step New, so steps at New are already marked
            // complete; the order's process row is then derived from the setting and these rows.
            List<shipping_process_list> newProcessLists = GenerateShippingProcessList(_shippingorderEditDTO.SHIPPING_ORDER_ID, _repo, opSetting, OrderStatus.New);
            //订单流程
            shipping_process newShippingProcess = GenerateShippingProcess(_shippingorderEditDTO.SHIPPING_ORDER_ID, opSetting, newProcessLists);
            // Inserts, SaveChanges, the unit-of-work commit and the transaction commit run in that
            // order inside one read-committed transaction. On any error the unit of work is reset
            // and the transaction rolled back; an error during rollback is only logged, and the
            // first error's message is what the caller receives.
            using (var dbContextTransaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    _repo.Insert(shippingorder);
                    _repo.Insert(shippingTradePartner);
                    _repo.Insert(shippingTransport);
                    _repo.Insert(shippingUdf);
                    _repo.BatchInsert(stockUpDetails.ToArray());
                    _repo.BatchInsert(shippingDetailLot.ToArray());
                    _repo.BatchInsert(shippingDetailUdf.ToArray());
                    baseService.AutoFillModelData(newShippingProcess);
                    _repo.Insert(newShippingProcess);
                    if (newProcessLists.Any())
                    {
                        newProcessLists.ForEach(f =>
                        {
                            baseService.AutoFillModelData(f);
                        });
                        _repo.BatchInsert(newProcessLists.ToArray());
                    }
                    _unitofWork.DataContext.SaveChanges();
                    _unitofWork.Commit(true);
                    dbContextTransaction.Commit();
                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex);
                    try
                    {
                        _unitofWork.Reset();
                        dbContextTransaction.Rollback();
                    }
                    catch (Exception e)
                    {
                        LogEx.LogDebug(e.Message);
                    }
                    throw new BusinessException(ex.Message);
                }
            }
            return result;
        }

        private List<shipping_process_list> GenerateShippingProcessList(string orderId, CrudRepositoryBase _repo, owner_op_setting OpSetting, int step)
        {
            // Builds one process row per step of the owner's process setting, in SEQ_NO order. A
            // step is marked complete with start and end times of now when its code equals New, or
            // when the given step is positive and the code is at or below it; every other step
            // starts as New. A setting with no steps throws.
            List<shipping_process_list> newProcessLists = new List<shipping_process_list>();
            List<owner_op_setting_list> opList = _repo.GetByQuery<owner_op_setting_list>(d => d.OOPS_GUID == OpSetting.OOPS_GUID, true).OrderBy(o => o.SEQ_NO).ToList();
            if (opList.Count == 0)
            {
                throw new BusinessException(C.R("货主") + OpSetting.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + OpSetting.ORDER_TYPE_SC + C.R("流程设置有误,重新保存设置"));
            }
            foreach (owner_op_setting_list orderprocess in opList)
            {
                shipping_process_list process_list = new shipping_process_list();
                process_list.GUID = CommonMethod.GenerateGUID();
                process_list.ORDER_ID = orderId;
                process_list.SEQ_NO = orderprocess.SEQ_NO;
                process_list.EXECUTE_OPSTEP_SC = orderprocess.EXECUTE_STEP_SC;
                process_list.EXECUTE_OPSTEP_DESCR = orderprocess.EXECUTE_STEP_DESCR;
                process_list.PROCESS_STATUS = ProcessStatus.New;
                if (process_list.EXECUTE_OPSTEP_SC == OrderStatus.New || (step > 0 && process_list.EXECUTE_OPSTEP_SC <= step))
                {
                    process_list.EXECUTE_B_DATE = System.DateTime.Now;
                    process_list.EXECUTE_E_DATE = System.DateTime.Now;
                    process_list.PROCESS_STATUS = ProcessStatus.Complete;
                }
                newProcessLists.Add(process_list);
            }
            return newProcessLists;
        }

        private shipping_process GenerateShippingProcess(String orderId, owner_op_setting OpSetting, List<shipping_process_list> processList)
        {
            // Copies the setting's handover, loading, review, stock-up, wave and weigh flags onto
            // the order's process row, and derives the operation flow from the setting's flow and
            // the generated step rows.
            shipping_process process = new shipping_process();
            process.ORDER_ID = orderId;
            process.OOPS_GUID = OpSetting.OOPS_GUID;
            process.IS_ORDER_HANDOVER = OpSetting.IS_HANDOVER;
            process.IS_ORDER_LOADING = OpSetting.IS_LOADING;
            process.IS_ORDER_REVIEW = OpSetting.IS_REVIEW;
            process.IS_ORDER_STOCKUP = OpSetting.IS_STOCKUP;
            process.IS_ORDER_WAVE = OpSetting.IS_WAVE;
            process.IS_ORDER_WEIGHT = OpSetting.IS_WEIGHT;
            process.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(orderId, OpSetting.ORDER_OPERATION_FLOW, processList, "OT", true);
            return process;
        }
        //获取出库订单信息
        public List<object> GetShippingOrders(SearchParameters searchParameters)
        {
            // Lists the shipping orders of the user's first customer right created in the last
            // seven days, each with its status description. A user with no customer right gets an
            // exception rather than an empty list.
            List<object> listview = new List<object>();
            // The cutoff is exactly seven days before now, including the time of day, not the
            // start of that day.
            var d = System.DateTime.Now.AddDays(-7);
            var CUSTOMER_RIGHT = UserContext.GetLoginUser().GetListCustomerRight()?.FirstOrDefault()?.CUSTOMER_ID;
            if (string.IsNullOrEmpty(CUSTOMER_RIGHT))
            {
                throw new Exception(C.R("登录用户未维护客户身份"));
            }
            // The customer and date conditions are added to the caller's own condition list, so
            // the search parameters passed in are changed.
            searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "CUSTOMER_ID", Method = QueryMethod.EqualTo, Value = CUSTOMER_RIGHT });
            searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "CREATED_DATE", Method = QueryMethod.GreaterThanOrEqual, Value = d });
            var data = _repo.GetByPage<v_shipping_list>(searchParameters, "", false).ToList();
            var orderstatus = _repo.GetByQuery<sys_code_detail>(a => a.SYS_CODE_TYPE == "OrderStatus" && a.IS_ACTIVE == "Y", true).OrderBy(o => o.SEQ_NO).ToList();
            foreach (var item in data)
            {

                // The status description is the Chinese text of the active OrderStatus code whose
                // code equals the order's status as text, and null when no code matches.
                var s = orderstatus.Where(a => a.SYS_CODE == item.ORDER_STATUS_SC.ToString())?.FirstOrDefault()?.SYS_CODE_DESCR_CH;
                listview.Add(new
                {
                    SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID,
                    OWNER_ID = item.OWNER_ID,
                    STATUS = s,
                    ORDER_STATUS_SC = item.ORDER_STATUS_SC,
                    ORDER_TYPE_SC = item.ORDER_TYPE_SC,
                    EXTERNAL_ORDER_ID = item.EXTERNAL_ORDER_ID,
                    EXTERNAL_ORDER_ID2 = item.EXTERNAL_ORDER_ID2,
                    TOTAL_ORDER_QTY = item.TOTAL_ORDER_QTY,
                    TOTAL_SHIPPED_QTY = item.TOTAL_SHIPPED_QTY,
                    CUSTOMER_ID = item.CUSTOMER_ID,
                    CUSTOMER_NAME = item.CUSTOMER_NAME,
                    CREATED_DATE = item.CREATED_DATE
                });
            }
            return listview;
        }

        //获取出库单明细信息
        public List<object> GetShippingOrdersDetail(string shippingOrderId)
        {
            // Returns every line of one shipping order with ordered, original, shipped, allocated,
            // picked and stock-up quantities, and the SKU's second name read for the order's
            // owner. An unknown order id throws.
            List<object> listview = new List<object>();
            shipping_order shippingOrder = _repo.GetByQuery<shipping_order>(a => a.SHIPPING_ORDER_ID == shippingOrderId, true).FirstOrDefault();
            if (shippingOrder == null)
            {
                throw new BusinessException(C.R("未找到出库订单"));
            }
            List<v_shipping_detail_list> details = _repo.GetByQuery<v_shipping_detail_list>(p => p.SHIPPING_ORDER_ID == shippingOrderId, true);
            List<string> skuid = details.Select(a => a.SKU_ID).ToList();
            var skus = _repo.GetByQuery<sku>(p => skuid.Contains(p.SKU_ID) && p.OWNER_ID == shippingOrder.OWNER_ID, true);
            foreach (var item in details)
            {
                // A SKU not found for the order's owner leaves SKU_NAME2 null instead of failing.
                var s = skus.Where(a => a.SKU_ID == item.SKU_ID)?.FirstOrDefault()?.SKU_NAME2;

                listview.Add(new
                {
                    SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID,
                    LINE_ID = item.LINE_ID,
                    EXTERNAL_ORDER_ID = item.EXTERNAL_ORDER_ID,
                    OWNER_ID = item.OWNER_ID,
                    CUSTOMER_ID = item.CUSTOMER_ID,
                    CUSTOMER_NAME = item.CUSTOMER_NAME,
                    SKU_ID = item.SKU_ID,
                    SKU_NAME = item.SKU_NAME,
                    SKU_NAME2 = s,
                    ORDER_QTY = item.ORDER_QTY,
                    ORIGINAL_QTY = item.ORIGINAL_QTY,
                    SHIPPED_QTY = item.SHIPPED_QTY,
                    ALLOCATED_QTY = item.ALLOCATED_QTY,
                    PICKED_QTY = item.PICKED_QTY,
                    UOM_ID = item.UOM_ID,
                    STOCKUP_QTY = item.STOCKUP_QTY,
                });
            }
            return listview;
        }

    }
}
