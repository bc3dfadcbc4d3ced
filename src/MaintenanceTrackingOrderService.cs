/*
 * Turns tracking orders into warehouse documents and checks them for reversal. Import rows and
 * edit DTOs are validated against carriers, customers, owners, SKUs and transport modes that are
 * loaded once per batch. They are then created or updated through the tracking service, and the
 * outcome is reported as SyncResults. After SetParam stores a list of order ids, cached properties
 * query those tracking orders and their details once. The confirm step then walks the ids and,
 * inside a per-order transaction and lock, builds a receipt and a shipping order from the current
 * order before marking it confirmed. Write-off helpers check that the linked receipt is still open
 * and the shipping order is shipped, and build reversal history rows from receipt lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.MappingProfile;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Mobile2.Creator;
using SCM.WMS7.Service.Outbound;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingProcessor;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;

namespace SCM.WMS7.Service
{
    public partial class MaintenanceTrackingOrderService : IMaintenanceTrackingOrderService
    {
        /// <summary>
        /// Work context used to resolve the other services and passed to number generation and to
        /// the inbound and outbound save calls.
        /// </summary>
        private IWmsWorkContext _unity;
        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Every read in this class goes through GetByQuery or GetQueryableByQuery on this
        /// repository, including the lazily cached order and detail lists.
        /// </summary>
        private CrudRepositoryBase _crud;
        /// <summary>
        /// Its DataContext opens the per-order database transaction in TrackingOrderConfirm, and
        /// Commit(true) flushes the tracking-order changes before that transaction commits.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        private NextNumGenService _nextNumberGenService;
        /// <summary>
        /// Warehouse settings read once in the constructor. They are passed to every
        /// number-generation call, and their WH_GID scopes the confirm lock.
        /// </summary>
        private SCM.RoleManage.DTO.WHConfigQueryDTO _whModel;
        private IMaintenanceTrackingService _tranckingService;

        private InboundInfoService _inboundInfoService;
        private OutboundInfoService _outboundInfoService;

        /// <summary>
        /// Ids set by SetParam. They drive the lazy Orders and Details queries and the iteration
        /// order of TrackingOrderConfirm.
        /// </summary>
        private List<string> _orderIds;
        /// <summary>
        /// Current order id inside the confirm loop. CurrentOrder, CurrentDetails, CheckDetail,
        /// BuildReceipt and BuildOrder all read it, so it must be set before any of them runs.
        /// </summary>
        private string _orderId;
        /// <summary>
        /// Rebuilt by BuildReceipt for each order and read right after by TrackingOrderConfirm to
        /// save the receipt and to copy back its RECEIPT_ID.
        /// </summary>
        private ReceiptEditDTO _receiptEditDto;
        /// <summary>
        /// Rebuilt by BuildOrder for each order and read by TrackingOrderConfirm to save the
        /// shipping order and to copy back its SHIPPING_ORDER_ID.
        /// </summary>
        private ShippingOrderEditDTO _orderEditDto;

        private ReceivingProcessor _detailProcessor;
        /// <summary>
        /// Set by BuildRdh. The ReceiptDetailLot getter reads it, so BuildRdh must assign it before
        /// that getter is first used.
        /// </summary>
        private List<receipt_detail> _receiptDetails;
        private List<inv_lot_loc_lpn_case> _invDatas;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public MaintenanceTrackingOrderService(IWmsWorkContext unity, BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this._unity = unity;
            this._baseDataEx = baseDataEx;
            this._crud = crud;
            this._unitofWork = unitofWork;
            this._unitOfWorkWrap = unitOfWorkWrap;
            // The remaining collaborators are resolved from the work context rather than passed
            // in. The warehouse is read here once, so every number generated by this instance uses
            // the same warehouse.
            this._nextNumberGenService = unity.Resolve<NextNumGenService>();
            this._whModel = CommonMethod.GetWh(unity);
            this._tranckingService = unity.Resolve<IMaintenanceTrackingService>();
            this._inboundInfoService = unity.Resolve<InboundInfoService>();
            this._outboundInfoService = unity.Resolve<OutboundInfoService>();
        }
        private OutboundCommonMethod _outboundCommonMethod;

        /// <summary>
        /// Must be called before TrackingOrderConfirm. Calling Reset drops the cached query
        /// results, so a new id list is queried afresh instead of reusing the orders loaded for the
        /// previous list.
        /// </summary>
        public void SetParam(List<string> orderIds)
        {
            _orderIds = orderIds;
            Reset();
        }

        /// <summary>
        /// Nulling the backing fields makes the next read of Orders, Details or ReceiptDetailLot
        /// run its database query again.
        /// </summary>
        private void Reset()
        {
            _orders = null;
            _details = null;
            _currentDetails = null;
            _receiptDetailLots = null;
        }

        /// <summary>
        /// Each distinct TRANCKING_FLAG becomes one tracking order whose header comes from the
        /// group's first row. The result holds one SyncResult per input row: Y with the row as DATA
        /// when its group was created, N with the exception message when any check in its group
        /// failed.
        /// </summary>
        public List<SyncResult> BatchProcessDataTrackingDetail(List<ImportMaintenanceTrackingDTO> trackingDetails)
        {
            List<SyncResult> rtn = new List<SyncResult>();
            // For example, rows flagged A, A, B form two groups: one order with two detail rows
            // and one with a single row.
            var trackingGorup = trackingDetails.GroupBy(n => n.TRANCKING_FLAG);
            // One number is generated per group in a single call. Index i advances after every
            // group, including failed ones, so with groups A failing and B succeeding, B still
            // receives trackingIds[1].
            var trackingIds = _nextNumberGenService.GenNextNumStr("MAINTENANCE_TRACKING", trackingGorup.Count(), _unity, _whModel);

            MaintenanceTrackingEditDTO tempOrder = null;

            // Ids are collected across all rows so that carriers, owners, SKUs, customers and
            // transport modes are each loaded with one query instead of one per group.
            var carrierIds = trackingDetails.Select(n => n.CARRIER_ID).Distinct().ToList();

            var ownerIds = trackingDetails.Select(n => n.OWNER_ID).Distinct().ToList();

            var skuIds = trackingDetails.Select(n => n.SKU_ID).Distinct().ToList();

            var customerIds = trackingDetails.Select(n => n.CUSTOMER_ID).Distinct().ToList();

            List<string> transportModeIds = trackingDetails.Select(n => n.TRANSPORT_MODE_ID).Distinct().ToList();
            // Transport modes come from the base-info service proxy. The page size equals the
            // number of distinct requested ids, so every match can fit on one page.
            SearchParameters sp = new SearchParameters();
            sp.PageInfo.PageSize = transportModeIds.Count;
            sp.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "TransportModeID",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                Value = transportModeIds.ToArray()
            });
            var transportModelDtos =
                SCM.Contract.Configration.IService.Proxy.BaseInfoServiceProxy.GetInstance()
                    .GetQueryTransportModeModeList(ref sp);

            var carriers = _crud.GetByQuery<carrier>(n => carrierIds.Contains(n.CARRIER_ID));
            var customers = _crud.GetByQuery<customer>(n => customerIds.Contains(n.CUSTOMER_ID));
            var owners = _crud.GetByQuery<owner>(n => ownerIds.Contains(n.OWNER_ID));
            // Owners and SKUs are filtered as two independent sets. The per-row lookup below
            // therefore matches owner and SKU together, so a SKU that exists only under another
            // owner is still rejected.
            var skus = _crud.GetByQuery<sku>(n => ownerIds.Contains(n.OWNER_ID) && skuIds.Contains(n.SKU_ID));
            int i = 0;
            // Each group is processed inside its own try block. A thrown exception marks only that
            // group's rows as failed, and the remaining groups go on.
            foreach (var group in trackingGorup)
            {
                var firstItem = group.First();
                try
                {
                    // Each header field below follows the same rule: after dropping empty values,
                    // at most one distinct value may remain in the group. Values O1, blank, O1
                    // pass, while O1 and O2 throw.
                    if (group.Where(n => !string.IsNullOrEmpty(n.OWNER_ID)).Select(n => n.OWNER_ID).Distinct().ToList()
                        .Count > 1)
                    {
                        throw new BusinessException(C.R("同一标记货主不一致"));
                    }
                    if (
                        group.Where(n => !string.IsNullOrEmpty(n.TRACKING_TYPE_SC))
                            .Select(n => n.TRACKING_TYPE_SC)
                            .Distinct()
                            .ToList()
                            .Count > 1)
                    {
                        throw new BusinessException(C.R("同一标记跟踪类型不一致"));
                    }
                    if (group.Where(n => !string.IsNullOrEmpty(n.ORIGIN_ID)).Select(n => n.ORIGIN_ID).Distinct().ToList()
                        .Count > 1)
                    {
                        throw new BusinessException(C.R("同一标记原始参考号不一致"));
                    }
                    if (
                        group.Where(n => !string.IsNullOrEmpty(n.EXTERNAL_ORDER_ID))
                            .Select(n => n.EXTERNAL_ORDER_ID)
                            .Distinct()
                            .ToList()
                            .Count > 1)
                    {
                        throw new BusinessException(C.R("同一标记外部订单号不一致"));
                    }
                    if (
                        group.Where(n => !string.IsNullOrEmpty(n.RESPONSIBLE_PARTY))
                            .Select(n => n.RESPONSIBLE_PARTY)
                            .Distinct()
                            .ToList()
                            .Count > 1)
                    {
                        throw new BusinessException(C.R("同一标记责任方不一致"));
                    }
                    if (
                        group.Where(n => !string.IsNullOrEmpty(n.RESPONSIBLE_PARTY))
                            .Select(n => n.RESPONSIBLE_PARTY)
                            .Distinct()
                            .ToList()
                            .Count > 1)
                    {
                        throw new BusinessException(C.R("同一标记责任方不一致"));
                    }
                    if (
                        group.Where(n => !string.IsNullOrEmpty(n.CUSTOMER_ID))
                            .Select(n => n.CUSTOMER_ID)
                            .Distinct()
                            .ToList()
                            .Count > 1)
                    {
                        throw new BusinessException(C.R("同一标记客户代码不一致"));
                    }
                    if (
                        group.Where(n => !string.IsNullOrEmpty(n.DEST_PORT))
                            .Select(n => n.DEST_PORT)
                            .Distinct()
                            .ToList()
                            .Count > 1)
                    {
                        throw new BusinessException(C.R("同一标记目的港不一致"));
                    }
                    if (
                        group.Where(n => !string.IsNullOrEmpty(n.SRC_PORT))
                            .Select(n => n.SRC_PORT)
                            .Distinct()
                            .ToList()
                            .Count > 1)
                    {
                        throw new BusinessException(C.R("同一标记出发港不一致"));
                    }
                    if (
                        group.Where(n => !string.IsNullOrEmpty(n.TRANSPORT_MODE_ID))
                            .Select(n => n.TRANSPORT_MODE_ID)
                            .Distinct()
                            .ToList()
                            .Count > 1)
                    {
                        throw new BusinessException(C.R("同一标记运输方式不一致"));
                    }
                    if (
                        group.Where(n => !string.IsNullOrEmpty(n.ADDRESSEE_NAME))
                            .Select(n => n.ADDRESSEE_NAME)
                            .Distinct()
                            .ToList()
                            .Count > 1)
                    {
                        throw new BusinessException(C.R("同一标记送达方名称不一致"));
                    }
                    if (
                        group.Where(n => !string.IsNullOrEmpty(n.ADDRESSEE_CONTACT))
                            .Select(n => n.ADDRESSEE_CONTACT)
                            .Distinct()
                            .ToList()
                            .Count > 1)
                    {
                        throw new BusinessException(C.R("同一标记送达方联系人不一致"));
                    }
                    if (
                        group.Where(n => !string.IsNullOrEmpty(n.ADDRESSEE_PHONE))
                            .Select(n => n.ADDRESSEE_PHONE)
                            .Distinct()
                            .ToList()
                            .Count > 1)
                    {
                        throw new BusinessException(C.R("同一标记送达方电话不一致"));
                    }
                    if (
                        group.Where(n => !string.IsNullOrEmpty(n.ADDRESSEE_ADDRESS))
                            .Select(n => n.ADDRESSEE_ADDRESS)
                            .Distinct()
                            .ToList()
                            .Count > 1)
                    {
                        throw new BusinessException(C.R("同一标记送到方地址不一致"));
                    }
                    if (
                        group.Where(n => !string.IsNullOrEmpty(n.BORROW_APPLICANT))
                            .Select(n => n.BORROW_APPLICANT)
                            .Distinct()
                            .ToList()
                            .Count > 1)
                    {
                        throw new BusinessException(C.R("同一标记借机申请人不一致"));
                    }
                    // The header is mapped from the first row only. The checks above allow blanks,
                    // so if that first row leaves a field empty and a later row fills it, the
                    // header keeps the empty value.
                    tempOrder = new MaintenanceTrackingEditDTO();
                    // The generated number is written into the first row before mapping so that it
                    // reaches the header DTO.
                    firstItem.TRACKING_ID = trackingIds[i];
                    WmsAutoMapper.Mapper.Map(firstItem, tempOrder);

                    // The carrier is optional and is validated only when the row supplies one.
                    if (!string.IsNullOrEmpty(firstItem.CARRIER_ID) &&
                        !carriers.Any(n => n.CARRIER_ID == firstItem.CARRIER_ID))
                    {
                        throw new BusinessException(C.R("承运商" + firstItem.CARRIER_ID + ",不存在"));
                    }
                    // A matched customer always sets ADDRESSEE_ID. Name, phone, contact and
                    // address are taken from the customer only where the import left them empty.
                    if (!string.IsNullOrEmpty(firstItem.CUSTOMER_ID))
                    {
                        var customer = customers.FirstOrDefault(n => n.CUSTOMER_ID == firstItem.CUSTOMER_ID);
                        if (customer == null)
                        {
                            throw new BusinessException(C.R("客户" + firstItem.CUSTOMER_ID + ",不存在"));
                        }
                        tempOrder.ADDRESSEE_ID = customer.CUSTOMER_ID;
                        tempOrder.ADDRESSEE_NAME = string.IsNullOrEmpty(tempOrder.ADDRESSEE_NAME)
                            ? customer.CUSTOMER_NAME
                            : tempOrder.ADDRESSEE_NAME;
                        tempOrder.ADDRESSEE_PHONE = string.IsNullOrEmpty(tempOrder.ADDRESSEE_PHONE)
                            ? customer.CUSTOMER_PHONE1
                            : tempOrder.ADDRESSEE_PHONE;
                        tempOrder.ADDRESSEE_CONTACT = string.IsNullOrEmpty(tempOrder.ADDRESSEE_CONTACT)
                            ? customer.CUSTOMER_CONTACT1
                            : tempOrder.ADDRESSEE_CONTACT;
                        tempOrder.ADDRESSEE_ADDRESS = string.IsNullOrEmpty(tempOrder.ADDRESSEE_ADDRESS)
                            ? customer.CUSTOMER_ADDRESS
                            : tempOrder.ADDRESSEE_ADDRESS;
                    }
                    // The transport mode is optional and must exist in the proxy result only when
                    // it is given.
                    if (!string.IsNullOrEmpty(firstItem.TRANSPORT_MODE_ID) &&
                        !transportModelDtos.Any(n => n.TransportModeID == firstItem.TRANSPORT_MODE_ID))
                    {
                        throw new BusinessException(C.R("运输方式" + firstItem.TRANSPORT_MODE_ID + ",不存在"));
                    }
                    // The owner is mandatory. A row whose OWNER_ID matches no loaded owner,
                    // including an empty one, fails the group.
                    if (!owners.Any(n => n.OWNER_ID == firstItem.OWNER_ID))
                    {
                        throw new BusinessException(C.R("货主" + firstItem.OWNER_ID + ",不存在"));
                    }
                    // Orders of the BusinessInspection tracking type cannot be imported through
                    // this path. SaveMaintenanceTracking is where such orders are matched and
                    // updated.
                    if (firstItem.TRACKING_TYPE_SC == TrackingType.BusinessInspection.ToString())
                    {
                        throw new BusinessException(C.R("商检借机不允许导入"));
                    }
                    // Every row of the group must pass these checks. The first failing row aborts
                    // the whole group before anything is created.
                    foreach (var itemDetail in group)
                    {
                        var sku = skus.FirstOrDefault(n => n.OWNER_ID == firstItem.OWNER_ID && n.SKU_ID == itemDetail.SKU_ID);
                        if (sku == null)
                        {
                            throw new BusinessException(C.R("货主" + firstItem.OWNER_ID + ",货品" + itemDetail.SKU_ID + ",不存在"));
                        }
                        if (sku.IS_ACTIVE != StaticStrKey.Y)
                        {
                            throw new BusinessException(C.R("货主" + firstItem.OWNER_ID + ",货品" + itemDetail.SKU_ID + ",没启用"));
                        }
                        // A null TRACKING_QTY becomes 0 through GetValueOrDefault, and
                        // CheckNumIsInt rejects 0.
                        if (!CheckNumIsInt(itemDetail.TRACKING_QTY.GetValueOrDefault()))
                        {
                            throw new BusinessException(C.R("货主" + firstItem.OWNER_ID + ",货品" + itemDetail.SKU_ID + ",借机数量必须是正整数"));
                        }
                    }
                    // All rows of the group, not only the first, are mapped into the detail list
                    // before a single Create call writes the order.
                    WmsAutoMapper.Mapper.Map(group, tempOrder.MaintenanceTrackingDetailList);
                    _tranckingService.Create(tempOrder);
                    foreach (var n in group)
                    {
                        rtn.Add(new SyncResult() { IS_OK = StaticStrKey.Y, DATA = n });
                    }
                }
                catch (Exception ex)
                {
                    foreach (var n in group)
                    {
                        rtn.Add(new SyncResult() { IS_OK = StaticStrKey.N, DATA = n, ERROR_MSG = ex.Message });
                    }
                }
                i++;
            }
            return rtn;
        }
        /// <summary>
        /// Each DTO either becomes a new tracking order or updates a stored open BusinessInspection
        /// order that has the same ORIGIN_ID. The result holds one SyncResult per DTO in input
        /// order, with the tracking id on success and an empty DATA_ID on failure.
        /// </summary>
        public List<SyncResult> SaveMaintenanceTracking(List<MaintenanceTrackingEditDTO> trackingList)
        {
            List<SyncResult> rtn = new List<SyncResult>();

            // Every non-empty BREAKAGE_ID in the batch is gathered so that stored details already
            // using any of them are loaded in one query.
            var originIds = trackingList.Select(n => n.ORIGIN_ID).Distinct().ToList();
            System.Collections.Generic.List<string> breakageIds = new List<string>();
            trackingList.ForEach(n =>
            {
                breakageIds.AddRange(
                    n.MaintenanceTrackingDetailList.Where(n1 => !string.IsNullOrEmpty(n1.BREAKAGE_ID)).Select(p => p.BREAKAGE_ID));
            });
            var trackingDetails = _crud.GetByQuery<maintenance_tracking_detail>(n => breakageIds.Contains(n.BREAKAGE_ID));
            // Only stored orders of type BusinessInspection with status 10 count as existing. A
            // DTO whose ORIGIN_ID matches one of them is edited instead of created.
            var trackings = _crud.GetByQuery<maintenance_tracking>(
                n =>
                    originIds.Contains(n.ORIGIN_ID) && n.TRACKING_TYPE_SC == TrackingType.BusinessInspection.ToString() &&
                    n.TRACKING_STATUS_SC == 10);
            var existTrackingIds = trackings.Select(n => n.TRACKING_ID).ToList();

            var existDetails = _crud.GetByQuery<maintenance_tracking_detail>(
                n => existTrackingIds.Contains(n.TRACKING_ID));

            // The number of new ids is the DTO count minus the matched stored orders. For example,
            // 5 DTOs with 2 stored matches generate 3 numbers, consumed by index i as new orders
            // are created.
            var trackingIds = _nextNumberGenService.GenNextNumStr("MAINTENANCETRACKING", trackingList.Count - trackings.Count,
                _unity, _whModel);

            var carrierIds = trackingList.Select(n => n.CARRIER_ID).Distinct().ToList();
            var ownerIds = trackingList.Select(n => n.OWNER_ID).Distinct().ToList();
            // SKU ids come from the detail lines of every DTO, because a tracking order's SKUs
            // live on its details.
            var skuIds = new List<string>();
            trackingList.ForEach(n => { skuIds.AddRange(n.MaintenanceTrackingDetailList.Select(s => s.SKU_ID)); });

            // Customers are keyed here by the DTO's ADDRESSEE_ID, whereas the import path reads
            // CUSTOMER_ID.
            var customerIds = trackingList.Select(n => n.ADDRESSEE_ID).Distinct().ToList();

            List<string> transportModeIds = trackingList.Select(n => n.TRANSPORT_MODE_ID).Distinct().ToList();
            SearchParameters sp = new SearchParameters();
            sp.PageInfo.PageSize = transportModeIds.Count;
            sp.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "TransportModeID",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                Value = transportModeIds.ToArray()
            });
            var transportModelDtos =
                SCM.Contract.Configration.IService.Proxy.BaseInfoServiceProxy.GetInstance()
                    .GetQueryTransportModeModeList(ref sp);

            var carriers = _crud.GetByQuery<carrier>(n => carrierIds.Contains(n.CARRIER_ID));
            var customers = _crud.GetByQuery<customer>(n => customerIds.Contains(n.CUSTOMER_ID));
            var owners = _crud.GetByQuery<owner>(n => ownerIds.Contains(n.OWNER_ID));
            var skus = _crud.GetByQuery<sku>(n => ownerIds.Contains(n.OWNER_ID) && skuIds.Contains(n.SKU_ID));

            int i = 0;
            // Holds the code setting for tracking types, which is consulted through HasDetail for
            // each DTO below.
            SysCodeSetting pd = new SysCodeSetting(SysCodeSetting.MAINTENANCE_TRACKING_TYPE, _unity);
            foreach (var order in trackingList)
            {
                try
                {
                    // ORIGIN_ID is the key used to match stored orders, so it is required before
                    // any other check.
                    if (string.IsNullOrEmpty(order.ORIGIN_ID))
                    {
                        throw new BusinessException(C.R("原始参考号不能为空"));
                    }
                    var sourceOrder = trackings.FirstOrDefault(n => n.ORIGIN_ID == order.ORIGIN_ID);
                    // The carrier and transport-mode checks follow the same optional rule as the
                    // import path: they are validated only when filled.
                    if (!string.IsNullOrEmpty(order.CARRIER_ID) &&
                        !carriers.Any(n => n.CARRIER_ID == order.CARRIER_ID))
                    {
                        throw new BusinessException(C.R("承运商" + order.CARRIER_ID + ",不存在"));
                    }
                    // The matched customer fills only the addressee fields that the DTO left
                    // empty.
                    if (!string.IsNullOrEmpty(order.ADDRESSEE_ID))
                    {
                        var customer = customers.FirstOrDefault(n => n.CUSTOMER_ID == order.ADDRESSEE_ID);
                        if (customer == null)
                        {
                            throw new BusinessException(C.R("客户" + order.ADDRESSEE_ID + ",不存在"));
                        }
                        order.ADDRESSEE_ID = customer.CUSTOMER_ID;
                        order.ADDRESSEE_NAME = string.IsNullOrEmpty(order.ADDRESSEE_NAME)
                            ? customer.CUSTOMER_NAME
                            : order.ADDRESSEE_NAME;
                        order.ADDRESSEE_PHONE = string.IsNullOrEmpty(order.ADDRESSEE_PHONE)
                            ? customer.CUSTOMER_PHONE1
                            : order.ADDRESSEE_PHONE;
                        order.ADDRESSEE_CONTACT = string.IsNullOrEmpty(order.ADDRESSEE_CONTACT)
                            ? customer.CUSTOMER_CONTACT1
                            : order.ADDRESSEE_CONTACT;
                        order.ADDRESSEE_ADDRESS = string.IsNullOrEmpty(order.ADDRESSEE_ADDRESS)
                            ? customer.CUSTOMER_ADDRESS
                            : order.ADDRESSEE_ADDRESS;
                    }
                    if (!string.IsNullOrEmpty(order.TRANSPORT_MODE_ID) &&
                        !transportModelDtos.Any(n => n.TransportModeID == order.TRANSPORT_MODE_ID))
                    {
                        throw new BusinessException(C.R("运输方式" + order.TRANSPORT_MODE_ID + ",不存在"));
                    }
                    if (!owners.Any(n => n.OWNER_ID == order.OWNER_ID))
                    {
                        throw new BusinessException(C.R("货主" + order.OWNER_ID + ",不存在"));
                    }
                    if (string.IsNullOrEmpty(order.TRACKING_TYPE_SC))
                    {
                        throw new BusinessException(C.R("借机类型不能为空"));
                    }
                    if (pd.HasDetail(order.TRACKING_TYPE_SC))
                    {
                        throw new BusinessException(C.R("借机类型值错误"));
                    }
                    // Each detail must reference an active SKU of the order's owner, a positive
                    // whole quantity and a breakage id.
                    foreach (var itemDetail in order.MaintenanceTrackingDetailList)
                    {
                        var sku = skus.FirstOrDefault(n => n.OWNER_ID == order.OWNER_ID && n.SKU_ID == itemDetail.SKU_ID);
                        if (sku == null)
                        {
                            throw new BusinessException(C.R("货主" + order.OWNER_ID + ",货品" + itemDetail.SKU_ID + ",不存在"));
                        }
                        if (sku.IS_ACTIVE != StaticStrKey.Y)
                        {
                            throw new BusinessException(C.R("货主" + order.OWNER_ID + ",货品" + itemDetail.SKU_ID + ",没启用"));
                        }
                        if (!CheckNumIsInt(itemDetail.TRACKING_QTY.GetValueOrDefault()))
                        {
                            throw new BusinessException(C.R("货主" + order.OWNER_ID + ",货品" + itemDetail.SKU_ID + ",借机数量必须是正整数"));
                        }
                        if (string.IsNullOrEmpty(itemDetail.BREAKAGE_ID))
                        {
                            throw new BusinessException(C.R("破损登记号不能为空"));
                        }
                        // A breakage id already stored on any tracking detail rejects the DTO, and
                        // the message reports the stored tracking id and line.
                        var hasDetail=    trackingDetails.FirstOrDefault(n => n.BREAKAGE_ID == itemDetail.BREAKAGE_ID);
                        if(hasDetail!=null)
                        {
                            throw new BusinessException(C.R(string.Format("破损登记号{0}已经存在,借机单{1},行号{2}",hasDetail.BREAKAGE_ID,hasDetail.TRACKING_ID,hasDetail.LINE_ID)));
                        }
                    }

                    // A new order takes the next generated number and uses its own owner as the
                    // SKU owner.
                    if (sourceOrder == null)
                    {
                        order.TRACKING_ID = trackingIds[i];
                        order.SKU_OWNER_ID = order.OWNER_ID;
                        order.MaintenanceTrackingDetailList.ForEach(n =>
                        {
                            // Every detail is forced to pack STD with pack quantity 1 and unit EA,
                            // and takes the header's owner and tracking id.
                            int packQty = 1;
                            n.TRACKING_ID = order.TRACKING_ID;
                            n.PACK_ID = "STD";
                            n.PACK_QTY = packQty;
                            n.UOM_ID = "EA";
                            n.EA_UOM_ID = "EA";
                            n.OWNER_ID = order.OWNER_ID;
                            n.SKU_OWNER_ID = order.OWNER_ID;
                        });
                        // The index advances before Create runs, so a failed Create still consumes
                        // its number.
                        i++;
                        _tranckingService.Create(order);
                    }
                    else
                    {
                        // A matched stored order must belong to the same owner. Otherwise the DTO
                        // fails without being edited.
                        if (sourceOrder.OWNER_ID != order.OWNER_ID)
                        {
                            throw new BusinessException(C.R("原始参考号" + sourceOrder.ORIGIN_ID + ",追踪单号" + sourceOrder.TRACKING_ID + ",货主不一致"));
                        }

                        // The stored tracking id and SKU owner are kept. Details also copy the
                        // header's creation user and date.
                        order.TRACKING_ID = sourceOrder.TRACKING_ID;
                        order.SKU_OWNER_ID = sourceOrder.SKU_OWNER_ID;
                        order.MaintenanceTrackingDetailList.ForEach(n =>
                        {
                            int packQty = 1;
                            n.TRACKING_ID = order.TRACKING_ID;
                            n.PACK_ID = "STD";
                            n.PACK_QTY = packQty;
                            n.UOM_ID = "EA";
                            n.EA_UOM_ID = "EA";
                            n.OWNER_ID = order.OWNER_ID;
                            n.SKU_OWNER_ID = order.OWNER_ID;
                            n.CREATED_BY = order.CREATED_BY;
                            n.CREATED_DATE = order.CREATED_DATE;
                        });
                        // The tracking service is given the stored entity before Edit applies the
                        // DTO to it.
                        _tranckingService.SetParam(order.TRACKING_ID, sourceOrder);
                        _tranckingService.Edit(order);
                    }
                    rtn.Add(new SyncResult() { IS_OK = StaticStrKey.Y, DATA_ID = order.TRACKING_ID });
                }
                catch (Exception ex)
                {
                    rtn.Add(new SyncResult() { IS_OK = StaticStrKey.N, DATA_ID = "", ERROR_MSG = ex.Message });
                }
            }
            return rtn;
        }


        /// <summary>
        /// Accepts only positive whole values, checked through the decimal's text. For example, 3
        /// has no dot and passes, 3.00 has fraction digits 00, which parse to 0, and passes, 2.5
        /// has fraction digits 5 and fails, and 0 or any negative value fails at once.
        /// </summary>
        private bool CheckNumIsInt(decimal qty)
        {
            if (qty <= 0) return false;
             return qty.ToString().IndexOf('.') <= 0 ? true : Convert.ToInt32(qty.ToString().Split('.')[1]) == 0;
        }
        #region 避免多次查询数据库

        /// <summary>
        /// All tracking orders for the current id list are loaded with one query on first use and
        /// reused until Reset.
        /// </summary>
        private List<maintenance_tracking> _orders;
        private List<maintenance_tracking> Orders
        {
            get
            {
                if (_orders == null)
                {
                    _orders = _crud.GetByQuery<maintenance_tracking>(n => _orderIds.Contains(n.TRACKING_ID));
                }
                return _orders;

            }
        }

        private List<maintenance_tracking_detail> _details;
        /// <summary>
        /// All details for every id in the list are loaded with one query on first use and shared
        /// by all orders in the confirm loop.
        /// </summary>
        private List<maintenance_tracking_detail> Details
        {
            get
            {
                if (_details == null)
                {
                    _details = _crud.GetByQuery<maintenance_tracking_detail>(n => _orderIds.Contains(n.TRACKING_ID));
                }
                return _details;

            }
        }

        private List<maintenance_tracking_detail> _currentDetails;
        /// <summary>
        /// Filters the cached details by _orderId on every read and returns a new list each time.
        /// </summary>
        private List<maintenance_tracking_detail> CurrentDetails
        {
            get
            {
                return Details.Where(n => n.TRACKING_ID == _orderId).ToList();
            }

        }



        /// <summary>
        /// Returns the cached entity for _orderId, so the RECEIPT_ID, SHIPPING_ORDER_ID and status
        /// changes in TrackingOrderConfirm are made on the same object that later reads see.
        /// </summary>
        private maintenance_tracking CurrentOrder
        {
            get { return Orders.FirstOrDefault(n => n.TRACKING_ID == _orderId); }
        }



        #endregion



        #region CheckMethod

        /// <summary>
        /// Throws only when none of the ids was found. When only some are missing, each is reported
        /// on its own by the tracking service's existence check in the confirm loop.
        /// </summary>
        private void CheckOrder()
        {
            if (!Orders.Any())
            {
                throw new BusinessException(C.R("借机维修追踪单不存在或已删除"));
            }
        }

        /// <summary>
        /// Works on the order selected by _orderId and fails when that order has no detail rows.
        /// </summary>
        private void CheckDetail()
        {
            if (!CurrentDetails.Any())
            {
                throw new BusinessException(C.R("借机维修追踪单" + this._orderId + ",明细不存在或已删除"));
            }
        }
        #endregion

        #region 借机单确认
        /// <summary>
        /// For every id in the list: validate, then under a lock and transaction save a receipt and
        /// a shipping order built from the tracking order, link both to it and set it to Confirm.
        /// The result holds one SyncResult per id, and a failed id never stops the later ones.
        /// </summary>
        public List<SyncResult> TrackingOrderConfirm()
        {
            var syncResults = new List<SyncResult>();
            CheckOrder();
            // Origin ids are matched against EXTERNAL_ORDER_ID in the shipping list view. For
            // BusinessBorrow orders, a match supplies the customer fields used by both builders.
            var externalOrderIds = Orders.Where(n => !string.IsNullOrEmpty(n.ORIGIN_ID))
                .Select(n => n.ORIGIN_ID)
                .ToList();
            var externalShippingOrders =
                _crud.GetByQuery<v_shipping_list>(n => externalOrderIds.Contains(n.EXTERNAL_ORDER_ID), true, true);
            // One receipt number and one shipping number are generated per id up front.
            // loopCountIndex advances only after a receipt saves, so if the first id fails
            // validation, the second id uses index 0.
            int loopCount = _orderIds.Count();
            var newReceiptIds = _nextNumberGenService.GenNextNumStr(StaticStrKey.RECEIPT, loopCount, _unity, _whModel);
            var newOrderIds = _nextNumberGenService.GenNextNumStr(StaticStrKey.SHIPPING_ORDER, loopCount, _unity, _whModel);
            var loopCountIndex = 0;
            foreach (var loopId in _orderIds)
            {
                this._orderId = loopId;
                try
                {
                    // Validation runs outside the transaction. A failure records N with the
                    // message and moves on without opening a transaction.
                    _tranckingService.SetParam(_orderId, CurrentOrder);
                    _tranckingService.CheckOrderExist();
                    _tranckingService.CheckOrderStatus();
                    this.CheckDetail();
                }
                catch (Exception ex)
                {
                    syncResults.Add(new SyncResult()
                    {
                        DATA_ID = _orderId,
                        IS_OK = StaticStrKey.N,
                        ERROR_MSG = ex.Message ?? ""
                    });
                    continue;
                }

                // Each order gets its own transaction. The catch below rolls it back, so a failed
                // shipping save also discards that order's receipt.
                var transaction = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    // The lock is keyed by the tracking order id and scoped to the warehouse, and
                    // is released when the using block ends.
                    using (var qmr = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("MaintenanceTracking", _orderId))
                    {
                        qmr.SetWhId(this._whModel.WH_GID);
                        qmr.Lock();

                        _orderId = loopId;
                        //构建入库单
                        BuildReceipt(newReceiptIds[loopCountIndex],
                            externalShippingOrders.FirstOrDefault(n => n.EXTERNAL_ORDER_ID == CurrentOrder.ORIGIN_ID));
                        List<object> receiptEditDtos = new List<object>();
                        receiptEditDtos.Add(_receiptEditDto);
                        List<SyncResult> receiptSyncResults = new List<SyncResult>();
                        // SaveReceipt returns entries whose second element carries an error text.
                        // All of them are concatenated, and any text at all aborts this order.
                        var receiptImportResults = _inboundInfoService.SaveReceipt(StaticStrKey.Single, receiptEditDtos, _unity, null, false, receiptSyncResults);
                        string errorMsg = string.Empty;
                        if (receiptImportResults != null && receiptImportResults.Count > 0)
                        {
                            foreach (List<object> kv in receiptImportResults)
                            {
                                errorMsg += kv[1]?.ToString();
                            }
                        }
                        if (!string.IsNullOrEmpty(errorMsg))
                        {
                            throw new BusinessException(errorMsg);
                        }
                        BuildOrder(newOrderIds[loopCountIndex],
                            externalShippingOrders.FirstOrDefault(n => n.EXTERNAL_ORDER_ID == CurrentOrder.ORIGIN_ID));
                        loopCountIndex = loopCountIndex + 1;

                        List<object> editDtos = new List<object>();
                        editDtos.Add(_orderEditDto);
                        // Any returned entry counts as a failure, and the first entry's message
                        // aborts this order.
                        var importResults = _outboundInfoService.SaveShippingOrder(StaticStrKey.Single,
                            editDtos, _unity, null, false, false, null);
                        if (importResults.Count > 0)
                        {
                            List<object> kv = importResults[0] as List<object>;
                            var id = kv[0];
                            throw new BusinessException(kv[1].ToString());
                        }
                        // The tracking order is linked to the new documents and confirmed.
                        // AutoFillModelData is applied before the unit of work and then the
                        // transaction commit.
                        CurrentOrder.SHIPPING_ORDER_ID = _orderEditDto.SHIPPING_ORDER_ID;
                        CurrentOrder.RECEIPT_ID = _receiptEditDto.RECEIPT_ID;
                        CurrentOrder.TRACKING_STATUS_SC = MaintenanceTranckingStatus.Confirm;
                        CommonMethod.AutoFillModelData(CurrentOrder, _unity, true);
                        _unitofWork.Commit(true);
                        transaction.Commit();
                        syncResults.Add(new SyncResult()
                        {
                            DATA_ID = _orderId,
                            IS_OK = StaticStrKey.Y
                        });
                    }
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    syncResults.Add(new SyncResult()
                    {
                        DATA_ID = _orderId,
                        IS_OK = StaticStrKey.N,
                        ERROR_MSG = ex.Message ?? ""
                    });
                }
                finally
                {
                    transaction.Dispose();
                }

            }
            return syncResults;
        }

        /// <summary>
        ///     构建入库单
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="order"></param>
        private void BuildReceipt(string receiptId, v_shipping_list order)
        {
            // Uses CurrentOrder and CurrentDetails, so _orderId must already point at the order
            // being confirmed.
            _receiptEditDto = new ReceiptEditDTO();
            _receiptEditDto.RECEIPT_ID = receiptId;
            //这里传入借机单的ID,后面删除的时候就不会出错了
            _receiptEditDto.EXTERNAL_RECEIPT_ID = CurrentOrder.TRACKING_ID + StaticStrKey.R;
            // The receipt type is the tracking type with the R marker prefixed, which pairs with
            // the S-prefixed order type built by BuildOrder.
            _receiptEditDto.RECEIPT_TYPE_SC = StaticStrKey.R + CurrentOrder.TRACKING_TYPE_SC;
            _receiptEditDto.RECEIPT_STATUS_SC = StaticStrKey.Des10;
            _receiptEditDto.RECEIPT_FROM_SC = ReceiptFromType.BorrowTracking;
            _receiptEditDto.OWNER_ID = CurrentOrder.OWNER_ID;
            _receiptEditDto.SKU_OWNER_ID = CurrentOrder.OWNER_ID;
            _receiptEditDto.CARRIER_ID = CurrentOrder.CARRIER_ID;
            _receiptEditDto.CUSTOMER_ID = CurrentOrder.ADDRESSEE_ID;
            _receiptEditDto.CUSTOMER_NAME = CurrentOrder.ADDRESSEE_NAME;
            _receiptEditDto.TRANSPORT_MODE_GID = CurrentOrder.TRANSPORT_MODE_GID;
            _receiptEditDto.TRANSPORT_MODE_ID = CurrentOrder.TRANSPORT_MODE_ID;
            // Ports are swapped relative to the tracking order, whereas BuildOrder copies them
            // unchanged.
            _receiptEditDto.SRC_PORT = CurrentOrder.DEST_PORT;
            _receiptEditDto.DEST_PORT = CurrentOrder.SRC_PORT;

            // The borrow applicant goes to TRAILER_OWNER and the responsible party to DRIVER_NAME;
            // BuildOrder assigns these two the other way round.
            _receiptEditDto.TRAILER_OWNER = CurrentOrder.BORROW_APPLICANT;
            _receiptEditDto.DRIVER_NAME = CurrentOrder.RESPONSIBLE_PARTY;

            // Addressee data is stored in receipt UDF fields. For BusinessBorrow orders with a
            // matching shipping-list row, the UDF16, 17, 11, 12 and 10 fields take that row's
            // values instead.
            _receiptEditDto.R_UDF16 = CurrentOrder.ADDRESSEE_ID;
            _receiptEditDto.R_UDF17 = CurrentOrder.ADDRESSEE_NAME;
            _receiptEditDto.R_UDF11 = CurrentOrder.ADDRESSEE_CONTACT;
            _receiptEditDto.R_UDF12 = CurrentOrder.ADDRESSEE_PHONE;
            _receiptEditDto.R_UDF10 = CurrentOrder.ADDRESSEE_ADDRESS;


            // BusinessBorrow orders get INBOUND_ID as origin plus tracking id, for example X1 and
            // T9 give X1T9. Every other type uses the origin alone.
            if (StaticStrKey.BusinessBorrow == CurrentOrder.TRACKING_TYPE_SC)
            {
                _receiptEditDto.INBOUND_ID = CurrentOrder.ORIGIN_ID + CurrentOrder.TRACKING_ID;
                if (order != null)
                {
                    _receiptEditDto.R_UDF16 = order.CUSTOMER_ZIP;
                    _receiptEditDto.R_UDF17 = order.CUSTOMER_REF;
                    _receiptEditDto.R_UDF11 = order.CUSTOMER_CONTACT;
                    _receiptEditDto.R_UDF12 = order.CUSTOMER_PHONE;
                    _receiptEditDto.R_UDF10 = order.CUSTOMER_ADDRESS;
                }
            }
            else
            {
                _receiptEditDto.INBOUND_ID = CurrentOrder.ORIGIN_ID;
            }


            // One receipt line per tracking detail, keeping the detail's LINE_ID. EXPECTED_QTY
            // falls back to 0 when TRACKING_QTY is null, while ORIGINAL_QTY keeps the null.
            foreach (var detail in CurrentDetails)
            {
                _receiptEditDto.ReceiptDetailList.Add(new ReceiptDetailEditDTO()
                {
                    EXTERNAL_LINE_ID = detail.LINE_ID,
                    EXTERNAL_RECEIPT_ID = _receiptEditDto.EXTERNAL_RECEIPT_ID,
                    SKU_NAME = detail.SKU_NAME,
                    SKU_OWNER_ID = CurrentOrder.OWNER_ID,
                    OWNER_ID = CurrentOrder.OWNER_ID,
                    LINE_ID = detail.LINE_ID,
                    SKU_ID = detail.SKU_ID,
                    ORIGINAL_QTY = detail.TRACKING_QTY,
                    PACK_ID = detail.PACK_ID,
                    UOM_ID = detail.UOM_ID,
                    EA_UOM_ID = detail.EA_UOM_ID,
                    PACK_QTY = detail.PACK_QTY,
                    EXPECTED_QTY = detail.TRACKING_QTY ?? 0,
                    SKU_PROPERTY = detail.SKU_PROPERTY,
                    LOT_ATTR01 = detail.LOT_ATTR01,
                    LOT_ATTR02 = detail.LOT_ATTR02,
                    LOT_ATTR03 = detail.LOT_ATTR03,
                    LOT_ATTR04 = detail.LOT_ATTR04,
                    LOT_ATTR05 = detail.LOT_ATTR05,
                    LOT_ATTR06 = detail.LOT_ATTR06,
                    LOT_ATTR07 = detail.LOT_ATTR07,
                    LOT_ATTR08 = detail.LOT_ATTR08,
                    LOT_ATTR09 = detail.LOT_ATTR09,
                    LOT_ATTR10 = detail.LOT_ATTR10,
                    LOT_ATTR11 = detail.LOT_ATTR11,
                    LOT_ATTR12 = detail.LOT_ATTR12,
                    LOT_ATTR13 = detail.LOT_ATTR13,
                    LOT_ATTR14 = detail.LOT_ATTR14,
                    LOT_ATTR15 = detail.LOT_ATTR15,
                    LOT_ATTR16 = detail.LOT_ATTR16,
                    LOT_ATTR17 = detail.LOT_ATTR17,
                    LOT_ATTR18 = detail.LOT_ATTR18,
                    LOT_ATTR19 = detail.LOT_ATTR19,
                    LOT_ATTR20 = detail.LOT_ATTR20,
                    LOT_ATTR21 = detail.LOT_ATTR21,
                    LOT_ATTR22 = detail.LOT_ATTR22,
                    LOT_ATTR23 = detail.LOT_ATTR23,
                    LOT_ATTR24 = detail.LOT_ATTR24,
                    LOT_ATTR25 = detail.LOT_ATTR25,
                    LOT_ATTR26 = detail.LOT_ATTR26,
                    LOT_ATTR27 = detail.LOT_ATTR27,
                    LOT_ATTR28 = detail.LOT_ATTR28,
                    LOT_ATTR29 = detail.LOT_ATTR29,
                    LOT_ATTR30 = detail.LOT_ATTR30,
                    FACTORY_CODE = detail.FACTORY_CODE,
                    STORAGE_LOCATION = detail.STORAGE_LOCATION,
                    PRODUCE_DATE = detail.PRODUCE_DATE,
                    EXPIRE_DATE = detail.EXPIRE_DATE,
                    EXTERNAL_LOT = detail.EXTERNAL_LOT,
                    VENDOR_ID = detail.VENDOR_ID,
                    VENDOR_NAME = detail.VENDOR_NAME
                });
            }
        }

        /// <summary>
        ///     构建出库单
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="order"></param>
        private void BuildOrder(string orderId, v_shipping_list order)
        {
            // Mirrors BuildReceipt for the outbound side and likewise depends on _orderId
            // selecting the current tracking order.
            _orderEditDto = new ShippingOrderEditDTO();
            _orderEditDto.SHIPPING_ORDER_ID = orderId;
            //这里传入借机单的ID,后面删除的时候就不会出错了
            _orderEditDto.EXTERNAL_ORDER_ID = CurrentOrder.TRACKING_ID + StaticStrKey.D;
            _orderEditDto.ORDER_TYPE_SC = StaticStrKey.S + CurrentOrder.TRACKING_TYPE_SC;
            _orderEditDto.ORDER_FROM_SC = OrderFromType.BorrowTracking;
            _orderEditDto.ORDER_STATUS_SC = StaticStrKey.Des10;
            _orderEditDto.OWNER_ID = CurrentOrder.OWNER_ID;
            _orderEditDto.SKU_OWNER_ID = CurrentOrder.OWNER_ID;
            _orderEditDto.CARRIER_ID = CurrentOrder.CARRIER_ID;
            _orderEditDto.CUSTOMER_ID = CurrentOrder.ADDRESSEE_ID;
            _orderEditDto.CUSTOMER_NAME = CurrentOrder.ADDRESSEE_NAME;
            _orderEditDto.TRANSPORT_MODE_GID = CurrentOrder.TRANSPORT_MODE_GID;
            _orderEditDto.TRANSPORT_MODE_ID = CurrentOrder.TRANSPORT_MODE_ID;
            _orderEditDto.SRC_PORT = CurrentOrder.SRC_PORT;
            _orderEditDto.DEST_PORT = CurrentOrder.DEST_PORT;
            _orderEditDto.CUSTOMER_ADDRESS = CurrentOrder.ADDRESSEE_ADDRESS;
            _orderEditDto.CUSTOMER_CONTACT = CurrentOrder.ADDRESSEE_CONTACT;
            _orderEditDto.CUSTOMER_PHONE = CurrentOrder.ADDRESSEE_PHONE;

            // CUSTOMER_ZIP and CUSTOMER_REF carry the addressee id and name, matching the
            // receipt's UDF16 and UDF17, unless a BusinessBorrow shipping-list match overrides
            // them below.
            _orderEditDto.CUSTOMER_ZIP = CurrentOrder.ADDRESSEE_ID;
            _orderEditDto.CUSTOMER_REF = CurrentOrder.ADDRESSEE_NAME;

            if (StaticStrKey.BusinessBorrow == CurrentOrder.TRACKING_TYPE_SC)
            {
                // The same OUTBOUND_ID rule as the receipt's INBOUND_ID applies: origin plus
                // tracking id for BusinessBorrow, and the origin alone otherwise.
                _orderEditDto.OUTBOUND_ID = CurrentOrder.ORIGIN_ID + CurrentOrder.TRACKING_ID;
                if (order != null)
                {
                    _orderEditDto.CUSTOMER_ADDRESS = order.CUSTOMER_ADDRESS;
                    _orderEditDto.CUSTOMER_CONTACT = order.CUSTOMER_CONTACT;
                    _orderEditDto.CUSTOMER_PHONE = order.CUSTOMER_PHONE;
                    _orderEditDto.CUSTOMER_ZIP = order.CUSTOMER_ZIP;
                    _orderEditDto.CUSTOMER_REF = order.CUSTOMER_REF;
                }
            }
            else
            {
                _orderEditDto.OUTBOUND_ID = CurrentOrder.ORIGIN_ID;
            }

            // Applicant and responsible party are swapped here compared with the receipt's
            // DRIVER_NAME and TRAILER_OWNER.
            _orderEditDto.DRIVER_NAME = CurrentOrder.BORROW_APPLICANT;
            _orderEditDto.TRAILER_OWNER = CurrentOrder.RESPONSIBLE_PARTY;

            // One shipping line per tracking detail. The tracking serial number is carried in
            // SOD_UDF9, and ORDER_QTY copies TRACKING_QTY without a default.
            foreach (var detail in CurrentDetails)
            {
                _orderEditDto.ShippingOrderDetailList.Add(new ShippingOrderDetailEditDTO()
                {
                    EXTERNAL_LINE_ID = detail.LINE_ID,
                    EXTERNAL_ORDER_ID = _orderEditDto.EXTERNAL_ORDER_ID,
                    SKU_NAME = detail.SKU_NAME,
                    SKU_OWNER_ID = _orderEditDto.OWNER_ID,
                    OWNER_ID = _orderEditDto.OWNER_ID,
                    LINE_ID = detail.LINE_ID,
                    SKU_ID = detail.SKU_ID,
                    ORIGINAL_QTY = detail.TRACKING_QTY,
                    SOD_UDF9 = detail.TRACKING_SERIAL_NO,
                    PACK_ID = detail.PACK_ID,
                    UOM_ID = detail.UOM_ID,
                    EA_UOM_ID = detail.EA_UOM_ID,
                    PACK_QTY = detail.PACK_QTY,
                    ORDER_QTY = detail.TRACKING_QTY,
                    SKU_PROPERTY = detail.SKU_PROPERTY,
                    LOT_ATTR01 = detail.LOT_ATTR01,
                    LOT_ATTR02 = detail.LOT_ATTR02,
                    LOT_ATTR03 = detail.LOT_ATTR03,
                    LOT_ATTR04 = detail.LOT_ATTR04,
                    LOT_ATTR05 = detail.LOT_ATTR05,
                    LOT_ATTR06 = detail.LOT_ATTR06,
                    LOT_ATTR07 = detail.LOT_ATTR07,
                    LOT_ATTR08 = detail.LOT_ATTR08,
                    LOT_ATTR09 = detail.LOT_ATTR09,
                    LOT_ATTR10 = detail.LOT_ATTR10,
                    LOT_ATTR11 = detail.LOT_ATTR11,
                    LOT_ATTR12 = detail.LOT_ATTR12,
                    LOT_ATTR13 = detail.LOT_ATTR13,
                    LOT_ATTR14 = detail.LOT_ATTR14,
                    LOT_ATTR15 = detail.LOT_ATTR15,
                    LOT_ATTR16 = detail.LOT_ATTR16,
                    LOT_ATTR17 = detail.LOT_ATTR17,
                    LOT_ATTR18 = detail.LOT_ATTR18,
                    LOT_ATTR19 = detail.LOT_ATTR19,
                    LOT_ATTR20 = detail.LOT_ATTR20,
                    LOT_ATTR21 = detail.LOT_ATTR21,
                    LOT_ATTR22 = detail.LOT_ATTR22,
                    LOT_ATTR23 = detail.LOT_ATTR23,
                    LOT_ATTR24 = detail.LOT_ATTR24,
                    LOT_ATTR25 = detail.LOT_ATTR25,
                    LOT_ATTR26 = detail.LOT_ATTR26,
                    LOT_ATTR27 = detail.LOT_ATTR27,
                    LOT_ATTR28 = detail.LOT_ATTR28,
                    LOT_ATTR29 = detail.LOT_ATTR29,
                    LOT_ATTR30 = detail.LOT_ATTR30,
                    FACTORY_CODE = detail.FACTORY_CODE,
                    STORAGE_LOCATION = detail.STORAGE_LOCATION,
                    PRODUCE_DATE = detail.PRODUCE_DATE,
                    EXPIRE_DATE = detail.EXPIRE_DATE,
                    EXTERNAL_LOT = detail.EXTERNAL_LOT,
                    VENDOR_ID = detail.VENDOR_ID,
                    VENDOR_NAME = detail.VENDOR_NAME
                });
            }
        }

        /// <summary>
        /// Runs allocation, then picking, then shipping when isShipped is set, for one shipping
        /// order. The processors share the related data and have auto-commit disabled, so the
        /// caller's unit of work decides when the changes are saved.
        /// </summary>
        private void ManualAllocatedAndPicked(CacheShippingOrderRelatedData shippingRelatedData, List<ShippingPickDetailQueryDTO> pickInfos, bool isShipped = false)
        {
            #region 生成拣配关系

            var order = shippingRelatedData.GetOrder();
            var shippingOrderId = order.SHIPPING_ORDER_ID;
            var orderDetails = shippingRelatedData.GetDetails();
            // A shipping order without detail lines is left untouched.
            if (orderDetails.Count == 0)
            {
                return;
            }
            List<decimal> orderLineIds = orderDetails.Select(n => n.LINE_ID).ToList();
            var skuIds = orderDetails.Select(n => n.SKU_ID).Distinct().ToArray();
            if (shippingRelatedData.GetOrder() != null)
            {
                var cacheOwnerInfo = _unity.Resolve<CacheOwnerInfo>();
                var cacheRuleInfo = _unity.Resolve<CacheRuleInfo>();
                // Outbound SKU data and allocation rules are cached for the SKU owner, or for the
                // owner when no SKU owner is set, before the processors run.
                cacheOwnerInfo.CacheOutboundSkuInfos(shippingRelatedData.GetOrder().SKU_OWNER_ID ?? shippingRelatedData.GetOrder().OWNER_ID, skuIds);
                cacheOwnerInfo.CacheAllocateRuleInfo(cacheRuleInfo, shippingRelatedData.GetOrder().SKU_OWNER_ID ?? shippingRelatedData.GetOrder().OWNER_ID, skuIds);

                // The highest existing pick SEQ_NO of this shipping order is passed to InitData as
                // the pick sequence map. A null SEQ_NO counts as 0.
                var oldPickOrderIdGroups = _crud.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId, false).GroupBy(n => n.SHIPPING_ORDER_ID);
                var oldPickOrderIdGroupMaxSeqNos =
                    oldPickOrderIdGroups.Select(n => new { SHIPPING_ORDER_ID = n.Key, SEQ_NO = n.Max(m => m.SEQ_NO) })
                        .ToList()
                        .ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.SEQ_NO.GetValueOrDefault());
                shippingRelatedData.InitData(detailLots: _crud.GetByQuery<shipping_detail_lot>(n => n.SHIPPING_ORDER_ID == shippingOrderId && orderLineIds.Contains(n.LINE_ID)),
                    pickMaxSeqNoMap: oldPickOrderIdGroupMaxSeqNos);
            }

            var allocationProcessor = _unity.Resolve<AllocationProcessor>();
            var pickProcessor = _unity.Resolve<PickProcessor>();
            // With isShipped, the skip step is Shipping. Otherwise it is Pick.
            int SkipStep = isShipped ? OrderOptionStep.Shipping : OrderOptionStep.Pick;
            // The details are not reloaded and order status is not checked. The processors
            // therefore work from the related data already loaded above.
            var operationOptions = new ShippingOrderAllocationOptions()
            {
                IsNotReloadDetail = true,
                IsNewUpdateOrder = true,
                IsRecordAlreadyAllocateInvs = true,
                IsCheckOrderStatus = false
            };
            allocationProcessor.SetOptions(operationOptions);
            allocationProcessor.DisabledAutoCommit();
            allocationProcessor.SetRelatedData(shippingRelatedData);
            allocationProcessor.DisabledAutoCommit();
            pickProcessor.DisabledAutoCommit();
            allocationProcessor.SetRelatedData(shippingRelatedData);
            allocationProcessor.SkipStep = SkipStep;
            allocationProcessor.IsUsedNewUpdateOrder = true;
            allocationProcessor.SetOptions(operationOptions);

            pickProcessor.SetRelatedData(shippingRelatedData);
            pickProcessor.SetOptions(operationOptions);
            pickProcessor.SkipStep = SkipStep;
            pickProcessor.SetIsProcessIgnoreStatus(true);
            // The supplied pick infos feed allocation. The pick details produced by allocation
            // then feed picking, and picking's output feeds shipping.
            allocationProcessor.SetProcessData(pickInfos);
            allocationProcessor.Exceute(shippingOrderId);
            pickProcessor.SetProcessData(allocationProcessor.PickDetails);
            pickProcessor.Exceute(shippingOrderId);

            if (isShipped)
            {
                var shippingProcessor = _unity.Resolve<ShippingProcessor>();
                shippingProcessor.DisabledAutoCommit();
                shippingProcessor.SetRelatedData(shippingRelatedData);
                shippingProcessor.SetOptions(operationOptions);
                shippingProcessor.SkipStep = SkipStep;
                shippingProcessor.SetIsProcessIgnoreStatus(true);
                shippingProcessor.IsUsedNewUpdateOrder = true;
                shippingProcessor.SetProcessData(pickProcessor.PickDetails);
                shippingProcessor.Exceute(shippingOrderId);
            }

            #endregion

        }

        #endregion

        /// <summary>
        /// Spreads received history quantities over order lines of the same SKU, taking from each
        /// history row in turn. For example, a line of 10 with overRate 0.1 and nothing allocated
        /// needs 11. With history rows of 6 and 8, it takes 6 from the first and 5 from the second,
        /// leaving 3 on the second row for the next line.
        /// </summary>
        private List<ShippingPickDetailQueryDTO> GeneratePickDetails(List<receipt_detail_history> histories,
            List<shipping_order_detail> details, decimal overRate)
        {
            var allPickDetails = new List<ShippingPickDetailQueryDTO>();
            decimal historyQty = 0;
            decimal needAllicateQty = 0;
            decimal minQty = 0;
            // Remaining quantities are keyed by the history row object and shared across every
            // line of the same SKU, so a row is never allocated beyond its received quantity.
            var lotRemainQtys = new Dictionary<receipt_detail_history, decimal>();
            // Histories are grouped by SKU. Order lines whose SKU has no history produce no pick
            // details.
            var hisKeyGroupByLoc = histories.GroupBy(n => n.SKU_ID);
            foreach (var history in hisKeyGroupByLoc)
            {
                var detailsOfSku = details.Where(n => n.SKU_ID == history.Key);
                foreach (var detail in detailsOfSku)
                {
                    #region 订单明细循环

                    // The need is the ordered quantity raised by overRate, less what the line has
                    // already allocated, picked or shipped, and less what this call has already
                    // assigned to the line.
                    needAllicateQty =
                     CommonMethod.GetDecReduce(detail.ORDER_QTY * (1 + overRate),
                     detail.ALLOCATED_QTY,
                     detail.PICKED_QTY,
                     detail.SHIPPED_QTY,
                     allPickDetails.Where(n => n.ORDER_LINE_ID == detail.LINE_ID).Sum(n => n.ALLOCATED_QTY));
                    if (needAllicateQty == 0)
                    {
                        continue;
                    }
                    foreach (var lot in history)
                    {
                        // Each history row starts from what earlier order lines left of its
                        // received quantity. An exhausted row is skipped.
                        historyQty = lotRemainQtys.ContainsKey(lot) ? lotRemainQtys[lot] : lot.RECEIVED_QTY ?? 0;
                        if (historyQty == 0)
                        {
                            continue;
                        }
                        ShippingPickDetailQueryDTO newPickDetail = new ShippingPickDetailQueryDTO();
                        // Each pick detail takes the smaller of the row's remainder and the line's
                        // outstanding need.
                        minQty = historyQty >= needAllicateQty ? needAllicateQty : historyQty;

                        //这里因为DTO 跟 Model都有主键相同的字段,导致AutoMapper的时候,会把DTO丢掉
                        newPickDetail.Extend(detail);
                        newPickDetail.Extend(lot);

                        newPickDetail.ALLOCATED_QTY = minQty;
                        newPickDetail.PICKED_QTY = 0;
                        newPickDetail.REVIEWED_QTY = 0;
                        newPickDetail.SHIPPED_QTY = 0;
                        newPickDetail.ORDER_LINE_ID = detail.LINE_ID;
                        // User info is cleared so that the copied order-line and history values do
                        // not carry their creator data into the new pick detail.
                        CommonMethod.ClearInDtoUserInfo(newPickDetail);
                        allPickDetails.Add(newPickDetail);

                        // Both remainders are reduced by the amount just assigned. The history
                        // remainder is stored so the next line of this SKU starts from it.
                        historyQty = CommonMethod.GetDecReduce(historyQty, minQty);
                        lotRemainQtys[lot] = historyQty;
                        needAllicateQty = CommonMethod.GetDecReduce(needAllicateQty, minQty);

                        // A fully covered line ends the lot loop for this line.
                        if (needAllicateQty == 0)
                        {
                            break;
                        }
                    }
                    // Once a line is fully covered, the next line of this SKU is processed.
                    if (needAllicateQty == 0)
                    {
                        continue;
                    }

                    #endregion
                }
            }
            return allPickDetails;
        }

        #region 检查跟踪单是否可以冲销
        private List<receipt_detail_lot> _receiptDetailLots;
        /// <summary>
        /// Loads the lot rows of all receipts in _receiptDetails on first use and keeps them until
        /// Reset. _receiptDetails must therefore be set first.
        /// </summary>
        private List<receipt_detail_lot> ReceiptDetailLot
        {
            get
            {
                if (_receiptDetailLots == null)
                {
                    var receiptIds = _receiptDetails.Select(n => n.RECEIPT_ID).Distinct().ToList();
                    _receiptDetailLots = _crud.GetByQuery<receipt_detail_lot>(n => receiptIds.Contains(n.RECEIPT_ID));
                }
                return _receiptDetailLots;
            }
        }

        private List<ReceiptDetailEditDTO> _receiptDetailEdits;

        /// <summary>
        /// Reversal history rows produced by the latest BuildRdh call. Each call starts a new list.
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> _rdhs;

        /// <summary>
        ///     构建明细冲销
        /// </summary>
        private void BuildRdh(string externalOrderId, List<ReceiptDetailEditDTO> receiptDetailEdits)
        {
            // Builds one reversal history entry per edit line whose received quantity passes the
            // check and whose stored receipt line exists. A null RECEIVED_QTY also passes, because
            // the lifted comparison null <= 0 is false.
            _rdhs = new List<ReceiptDetailHistoryEditDTO>();
            // The stored receipt lines of the lines to reverse.
            var receiptIds = receiptDetailEdits.Select(n => n.RECEIPT_ID).Distinct().ToList();
            _receiptDetails = _crud.GetByQuery<receipt_detail>(n => receiptIds.Contains(n.RECEIPT_ID));
            #region 冲销库存历史
            foreach (var detailInfo in receiptDetailEdits)
            {
                var item = _receiptDetails.FirstOrDefault(n => n.RECEIPT_ID == detailInfo.RECEIPT_ID && n.LINE_ID == detailInfo.LINE_ID);
                if (!(detailInfo.RECEIVED_QTY <= 0) && item != null)
                {
                    receipt_detail_history newHis = new receipt_detail_history();
                    newHis.GUID = CommonMethod.GenerateGUID();
                    // The stored receipt line is mapped first and its lot row afterwards, so lot
                    // values are applied on top when a lot row exists.
                    WmsAutoMapper.Mapper.Map(item, newHis);

                    var lotInfo = ReceiptDetailLot.FirstOrDefault(d => d.RECEIPT_ID == item.RECEIPT_ID && d.LINE_ID == item.LINE_ID);
                    if (lotInfo != null)
                    {
                        WmsAutoMapper.Mapper.Map(lotInfo, newHis);
                    }
                    CommonMethod.ClearInDtoUserInfo(newHis);
                    // The location is emptied, the quantity comes from the edit line, and totals
                    // are unit value times quantity. For example, NET_WGT 2.5 and quantity 4 give
                    // TOTAL_NET_WGT 10.
                    newHis.LOC = string.Empty;
                    newHis.RECEIVED_QTY = detailInfo.RECEIVED_QTY;
                    newHis.NET_WGT = item.NET_WGT;
                    newHis.TOTAL_NET_WGT = (item.NET_WGT * newHis.RECEIVED_QTY);
                    newHis.GROSS_WGT = item.GROSS_WGT;
                    newHis.TOTAL_GROSS_WGT = (item.GROSS_WGT * newHis.RECEIVED_QTY);
                    newHis.VOLUME = item.VOLUME;
                    newHis.TOTAL_VOLUME = (item.VOLUME * newHis.RECEIVED_QTY);
                    // UDF1 holds a fixed marker text, and UDF2 holds the external order id passed
                    // in by the caller.
                    newHis.RDH_UDF1 = "冲销入库";
                    newHis.RDH_UDF2 = externalOrderId;
                    _rdhs.Add(WmsAutoMapper.Mapper.Map(newHis, new ReceiptDetailHistoryEditDTO()));
                }
            }
            #endregion
        }

        /// <summary>
        ///     检查跟踪单是否可以冲销
        /// </summary>
        /// <param name="trackingIds"></param>
        public List<SyncResult> CheckTrackingWriteOff(List<string> trackingIds, out string ownerId)
        {
            // All trackings must share one owner. This check also throws when none of the ids is
            // found, since that leaves zero owners and ownerId is never assigned.
            var trackings = _crud.GetByQuery<maintenance_tracking>(n => trackingIds.Contains(n.TRACKING_ID));
            var owners = trackings.Select(n => n.OWNER_ID).Distinct().ToList();
            if (owners.Count != 1)
            {
                throw new BusinessException(C.R("多个跟踪单货主必须相同"));
            }
            ownerId = owners.First();
            var syncResults = new List<SyncResult>();
            var receiptIds = trackings.Select(n => n.RECEIPT_ID).ToList();
            var orderIds = trackings.Select(n => n.SHIPPING_ORDER_ID).ToList();
            var receipts = _crud.GetByQuery<receipt>(n => receiptIds.Contains(n.RECEIPT_ID));
            var ordders = _crud.GetByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            // Only failures are recorded, and each id stops at its first failed check. An empty
            // result means every id can be reversed.
            foreach (var id in trackingIds)
            {
                var currentOrder = trackings.FirstOrDefault(n => n.TRACKING_ID == id);
                if (currentOrder == null)
                {
                    syncResults.Add(new SyncResult()
                    {
                        DATA_ID = id,
                        IS_OK = StaticStrKey.N,
                        ERROR_MSG = C.R("数据不存在或已删除")
                    });
                    continue;
                }
                if (currentOrder.TRACKING_STATUS_SC != MaintenanceTranckingStatus.Confirm)
                {
                    syncResults.Add(new SyncResult()
                    {
                        DATA_ID = id,
                        IS_OK = StaticStrKey.N,
                        ERROR_MSG = C.R("追踪单必须是确认状态")
                    });
                    continue;
                }
                var receipt = receipts.FirstOrDefault(n => n.RECEIPT_ID == currentOrder.RECEIPT_ID);
                if (receipt == null)
                {
                    syncResults.Add(new SyncResult()
                    {
                        DATA_ID = id,
                        IS_OK = StaticStrKey.N,
                        ERROR_MSG = C.R("追踪单对应的入库单数据不存在或已删除")
                    });
                    continue;
                }
                // Reversal requires the receipt to be below the Received status.
                if (receipt.RECEIPT_STATUS_SC >= ReceiptStatus.Received)
                {
                    syncResults.Add(new SyncResult()
                    {
                        DATA_ID = id,
                        IS_OK = StaticStrKey.N,
                        ERROR_MSG = C.R("跟踪单对应的入库单为开放、部分收货时才能执行冲销操作")
                    });
                    continue;
                }

                var order = ordders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == currentOrder.SHIPPING_ORDER_ID);
                if (order == null)
                {
                    syncResults.Add(new SyncResult()
                    {
                        DATA_ID = id,
                        IS_OK = StaticStrKey.N,
                        ERROR_MSG = C.R("追踪单对应的出库单数据不存在或已删除")
                    });
                    continue;
                }
                // The linked shipping order must be exactly in the Shipped status.
                if (order.ORDER_STATUS_SC != OrderStatus.Shipped)
                {
                    syncResults.Add(new SyncResult()
                    {
                        DATA_ID = id,
                        IS_OK = StaticStrKey.N,
                        ERROR_MSG = C.R("跟踪单对应的出库单必须为发货状态时才能执行冲销操作")
                    });
                    continue;
                }
            }
            return syncResults;
        }

        #endregion

        #region 根据跟踪单ID获取未生成入库单的明细数据

        public List<WriteOffOrderDetailQueryDTO> GetWriteOffReceiptDetail(SearchParameters seachParameters, List<string> trackingIds)
        {
            // Returns the lines of the trackings' receipts that are not in Received status, mapped
            // to write-off DTOs. The search parameters do not affect the query.
            var trackings = _crud.GetByQuery<maintenance_tracking>(n => trackingIds.Contains(n.TRACKING_ID));
            var receiptIds = trackings.Select(n => n.RECEIPT_ID).ToList();
            var details =
                _crud.GetByQuery<receipt_detail>(
                    n => receiptIds.Contains(n.RECEIPT_ID) && n.RECEIPT_STATUS_SC != ReceiptStatus.Received);
            return WmsAutoMapper.Mapper.Map(details, new List<WriteOffOrderDetailQueryDTO>());
        }

        #endregion

        #region 检查两个字符串列表的内容是否相同

        /// <summary>
        ///     检查两个字符串列表的内容是否相同
        /// </summary>
        /// <param name="str">源列表</param>
        /// <param name="str2">要对比的列表</param>
        /// <returns>true表示内容相同,false表示不同</returns>
        private bool CheckStringsIsSame(List<string> str, List<string> str2)
        {
            //求两个字符的差集,如果差集的数量总和为0,则两个列表的内容相同
            bool rtn = str.Except(str2).Count() + str2.Except(str).Count() == 0;
            // Except compares distinct values, so duplicates and order are ignored: a, a, b and b,
            // a count as the same.
            return rtn;
        }

        #endregion
    }
}
