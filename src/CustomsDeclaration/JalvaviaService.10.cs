/*
 * Builds shipping order detail lines and pick detail lines from inventory rows. It cancels truck
 * loads together with their picks, allocations and order lines. It checks that orders are in
 * refused status, and assembles outbound load shipment payloads for the sync job.
 * CancelLPNPickLoad and CancelLPNPickLoadScan each wrap CancelPickAndAllocate in a database
 * transaction; the scan variant then reports load counts through GetLoadQty. GetLoadOrderSync
 * pages load orders through BuildShipmentInfo, which combines GetDomainName, DriverInfo and
 * OrderInfo. RefreshLoadOrderSync sets the flag that BuildShipmentInfo sends back as
 * SHIPMENT_UDF18. All methods share the injected _repo, _unitOfWork and _unity.
 */
using AutoMapper;
using FluentFTP;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.RoleManage.IService.Proxy;
using SCM.Log.Service;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Jalvavia;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.SearchConfig.DeclarationSearchConfig.JalvaviaSearchConfig;
using SCM.WMS7.DTO.Jalvavia;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Cloud;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.CustomMethod;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// Jalvavia接口 服务类
    /// </summary>
	public partial class JalvaviaService : BaseService, IJalvaviaService
    {
        /// <summary>
        /// 实体类 -> 实体类（DTO）
        /// </summary>
        /// <param name="sOrder"></param>
        /// <param name="inventoryList"></param>
        /// <returns></returns>
        private List<ShippingOrderDetailEditDTO> GenerateShippingOrderDetails(ShippingOrderEditDTO sOrder, List<vinventory> inventoryList)
        {
            decimal maxLineId = 1;
            var query = _repo.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == sOrder.SHIPPING_ORDER_ID);

            if (query.Any())
            {
                maxLineId = query.Max(m => m.LINE_ID) + 1;
            }

            string ownerId = sOrder.OWNER_ID;
            // SKU ids are deduplicated so that one query loads every sku row of this owner needed
            // by the inventory rows.
            List<string> skuIds = inventoryList.Select(s => s.SKU_ID).Distinct().ToList();

            var skuDatas = _repo.GetByQuery<sku>(q => q.OWNER_ID == ownerId && skuIds.Contains(q.SKU_ID));

            List<string> vendorids = inventoryList.Select(s => s.VENDOR_ID).Distinct().ToList();

            var vendorDatas = _repo.GetByQuery<vendor>(q => vendorids.Contains(q.VENDOR_ID));

            // Pack ids are registered before the lines are built, because the quantity and rate
            // conversions below receive _skuPackService.
            _skuPackService.Register(skuDatas.Select(s => s.PACK_ID).Distinct().ToList());  //初始化单位缓存
            // One detail is built per inventory row, and LINE_ID is post-incremented so rows get
            // consecutive numbers. PACK_ID, UOM and the UDF fields come from the owner's sku rows
            // and are null when no row matches. A null AVAILABLE_QTY counts as 0, so
            // APPOINT_DETAIL_VALUE is quantity times ORDER_VALUE: 5 × 2.0 gives 10.0. The UOM_QTY
            // and UOM_RATE lookups query sku by SKU_ID alone and call First, so each SKU_ID needs
            // at least one sku row.
            List<ShippingOrderDetailEditDTO> shippingOrderDetails = inventoryList.Select(m => new ShippingOrderDetailEditDTO
            {
                SHIPPING_ORDER_ID = sOrder.SHIPPING_ORDER_ID,
                LINE_ID = maxLineId++,
                DECLARATION_NUM = string.Empty,
                OWNER_ID = sOrder.OWNER_ID,
                EXTERNAL_ORDER_ID = sOrder.EXTERNAL_ORDER_ID,
                LINE_VALUE = sOrder.ORDER_VALUE,
                TAX_RATE = sOrder.TAX_RATE,
                CLIENT_ID = sOrder.CLIENT_ID,
                CLIENT_NAME = sOrder.CLIENT_NAME,
                SKU_ID = m.SKU_ID,
                WH_ID = sOrder.WH_ID,
                VENDOR_ID = m.VENDOR_ID,
                VENDOR_NAME = m.VENDOR_NAME,
                PACK_ID = skuDatas.Where(s => s.SKU_ID == m.SKU_ID).FirstOrDefault()?.PACK_ID,
                UOM = skuDatas.Where(s => s.SKU_ID == m.SKU_ID).FirstOrDefault()?.UOM,
                UOM_QTY = AppCore.GetInstance().TransferQty(_skuPackService, _repo.GetByQuery<sku>(x => x.SKU_ID == m.SKU_ID).First()?.PACK_ID, _repo.GetByQuery<sku>(x => x.SKU_ID == m.SKU_ID).First()?.STANDARD_UOM, 1), //取标准单位下该料号的汇率
                UOM_RATE = AppCore.GetInstance().TransferRateAccurate(_skuPackService, _repo.GetByQuery<sku>(x => x.SKU_ID == m.SKU_ID).First()?.PACK_ID, _repo.GetByQuery<sku>(x => x.SKU_ID == m.SKU_ID).First()?.STANDARD_UOM, sku.DEFAULT_UOM, PackType.M),
                APPOINT_QTY = m.AVAILABLE_QTY.GetValueOrDefault(),
                APPOINT_DETAIL_VALUE = m.AVAILABLE_QTY.GetValueOrDefault() * sOrder.ORDER_VALUE,
                OTHER_REF2 = skuDatas.Where(s => s.SKU_ID == m.SKU_ID).FirstOrDefault()?.SKU_UDF1,
                TARE_WEIGHT = skuDatas.Where(s => s.SKU_ID == m.SKU_ID).FirstOrDefault()?.SKU_UDF3,
                SKU_TAX_RATE = skuDatas.Where(s => s.SKU_ID == m.SKU_ID).FirstOrDefault()?.SKU_UDF9,
                STANDARD_QTY = m.AVAILABLE_QTY.GetValueOrDefault(),
                LINE_UDF1 = m.SERIAL_NUMB
            }).ToList();
            // The order DTO is mapped to a shipping_order entity for the save. The returned list
            // holds one entry per failed line: a List<object> whose first element is the detail
            // DTO and whose last element is the message.
            var list = _outboundInfoService.SaveShippingOrderDetail(string.Empty, shippingOrderDetails.ToList<object>(), SCM.WMS7.DTO.AutoMapper.WmsAutoMapper.Mapper.Map<ShippingOrderEditDTO, shipping_order>(sOrder), _unity, _unitOfWork, null, null, null, null, false, false, true);
            // Any failure aborts the whole batch with one exception that joins each order id and
            // message with ";". The commit below is reached only when no line failed.
            if (list.Any())
            {
                var strMsgs = list.Select(s =>
                  {
                      return string.Format(C.R("CustomsDeclaration_000182"), (((List<object>)s).First() as ShippingOrderDetailEditDTO).EXTERNAL_ORDER_ID,
                          ((List<object>)s).Last());
                  }).ToList();
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000176"), string.Join(";", strMsgs.ToArray())));
            }
            _unitOfWork.Commit();
            return shippingOrderDetails;
        }
        /// <summary>
        /// 实体类 -> 实体类（DTO）
        /// </summary>
        /// <param name="sOrderDetails"></param>
        /// <param name="invDatas"></param>
        /// <returns></returns>
        private List<ShippingPickDetailQueryDTO> GenerateShippingPickDetails(List<ShippingOrderDetailEditDTO> sOrderDetails, List<vinventory> invDatas)
        {
            // One pick id is generated per inventory row. The ids are consumed in order by the
            // loop below.
            List<string> pickIdNums = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PICK_DETAIL", invDatas.Count, whConfig: _whModel);

            // Each order detail takes the current first pick id, which is removed afterwards, so
            // the n-th detail gets the n-th id. There must be no more details than inventory rows,
            // otherwise First fails on the empty list.
            List<ShippingPickDetailQueryDTO> shippingPickDetails = sOrderDetails.Select(f =>
            {
                var model = new ShippingPickDetailQueryDTO
                {
                    SHIPPING_ORDER_ID = f.SHIPPING_ORDER_ID,
                    ORDER_LINE_ID = f.LINE_ID,
                    PICK_ID = pickIdNums.First()
                };
                model.Extend(f);

                // The inventory row is matched on lot, location, LPN and case. First throws when
                // no row matches, and the detail is then extended with only the fields listed in
                // _invFileds.
                vinventory inv = invDatas.First(f1 => f1.LOT == f.LOT && f1.LOC == f.LOC && f1.LPN_ID == f.LPN_ID && f1.CASE_ID == f.CASE_ID);
                model.Extend(inv, null, false, null, _invFileds.ToArray());
                // The full available quantity of the matched row is allocated, with null treated
                // as 0.
                model.ALLOCATED_QTY = inv.AVAILABLE_QTY.GetValueOrDefault();
                pickIdNums.RemoveAt(0);

                return model;
            }).ToList();

            return shippingPickDetails;
        }
        /// <summary>
        /// 查装车扫描数量信息
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        private LPNPickLoadResultDataDTO GetLoadQty(string loadId, string lpnId)
        {
            // A child container is opened for the current warehouse. The local _repo hides the
            // field, so these queries go through that scope's repository.
            using (var scope = UnityTool.GetCreateChildContainer(CommonMethod.GetWh(this._unity)))
            {
                var _repo = scope.Resolve<CrudRepositoryBase>();
                var loadDetails = _repo.GetByQuery<load_order_detail>(x => x.LOAD_ID == loadId);
                // LPNs are counted once each, so details on LPNs A, A and B give 2. The customer
                // comes from the first detail, or is null when the load has no details.
                int lpnQty = loadDetails.Select(x => x.LPN_ID).Distinct().Count();
                var totalLoadQty = loadDetails.Sum(x => x.PLAN_LOAD_QTY);
                var result = new LPNPickLoadResultDataDTO()
                {
                    LOAD_ID = loadId,
                    LPN_QTY = lpnQty,
                    TOTAL_LOAD_QTY = Convert.ToInt32(totalLoadQty),
                    CUSTOMER_ID = loadDetails.FirstOrDefault()?.CUSTOMER_ID,
                };
                return result;
            }
        }
        /// <summary>
        /// 取消LPN装车
        /// </summary>
        public void CancelLPNPickLoad(string loadId)
        {
            var loadService = _unity.Resolve<ILoadOrderService>();
            // The load header is cancelled first and its details afterwards, inside one
            // transaction, so a failure in either step leaves both unchanged.
            using (var tran = _unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    //删除装车信息
                    var loadObj = _repo.GetByID<load_order>(loadId);

                    // An unknown load id is rejected before anything is changed.
                    if (loadObj is null)
                    {
                        throw new BusinessException(C.R("Outbound_000006"));
                    }

                    loadService.CancelLoadMain(loadObj);

                    //获取装车明细信息，删除拣货信息、分配信息
                    var loadDetails = _repo.GetByQuery<load_order_detail>(x => x.LOAD_ID == loadId);
                    CancelPickAndAllocate(loadId, loadDetails);

                    tran.Commit();
                }
                catch (Exception ex)
                {
                    // Resetting the unit of work drops pending tracked changes before the
                    // rollback. Errors raised while undoing are only logged, so the caller still
                    // receives the original exception.
                    try
                    {
                        _unitOfWork.Reset();
                        tran.Rollback();
                    }
                    catch (Exception e)
                    {
                        LogEx.LogDebug(e.Message);
                    }
                    throw ex;
                }
            }
        }
        /// <summary>
        /// 装车取消IML
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        public LPNPickLoadResultDataDTO CancelLPNPickLoadScan(string loadId, string lpnId)
        {
            // Only details of this LPN that are still in New status can be unscanned. If there are
            // none, nothing is changed and a business exception is raised.
            var loadDetails = _repo.GetByQuery<load_order_detail>(x => x.LOAD_ID == loadId && x.LPN_ID == lpnId && x.LOAD_STATUS == LoadOrderStatus.New.ToString());
            if (!loadDetails.Any())
            {
                throw new BusinessException(C.R("装车明细不是开放状态，不能取消扫描"));
            }
            using (var tran = _unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    CancelPickAndAllocate(loadId, loadDetails);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        _unitOfWork.Reset();
                        tran.Rollback();
                    }
                    catch (Exception e)
                    {
                        LogEx.LogDebug(e.Message);
                    }
                    throw ex;
                }
            }
            // The counts are read after the commit, so they reflect the load without the cancelled
            // LPN.
            return GetLoadQty(loadId, lpnId);
        }

        /// <summary>
        /// Deletes the given load details, then cancels pick and allocation for every order line
        /// reached through their pick ids. It deletes those order lines, and removes an order with
        /// its related rows once nothing on it is allocated, picked or shipped.
        /// </summary>
        private void CancelPickAndAllocate(string loadId, List<load_order_detail> loadDetails)
        {
            AllocationProcessor allocationProcessor = this._unity.Resolve<AllocationProcessor>();
            PickProcessor _pickP = this._unity.Resolve<PickProcessor>();

            var lineIds = loadDetails.Select(x => x.LINE_ID).ToList();
            //删除装车明细信息,并将装车明细信息的拣货记录的状态改为Allocate
            var loadService = this._unity.Resolve<ILoadOrderService>();
            loadService.Init(loadId);
            loadService.DeleteLoadDetails(loadDetails);

            // Pick details are found through the distinct PICK_ID values of the load details and
            // processed one shipping order at a time.
            List<string> pickIds = loadDetails.Select(x => x.PICK_ID).Distinct().ToList();
            var pickDetails = _repo.GetByQuery<shipping_pick_detail>(q => pickIds.Contains(q.PICK_ID));
            var pickGroup = pickDetails.GroupBy(g => g.SHIPPING_ORDER_ID);
            foreach (var sDetails in pickGroup)
            {
                // Both processors are reset at the start of each order group before its lines are
                // processed.
                allocationProcessor.ResetDetailInfo();
                _pickP.ResetDetailInfo();
                var plistGroup = sDetails.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.ORDER_LINE_ID });
                foreach (var ogp in plistGroup)
                {
                    // Picks are cancelled before allocation, because the allocation cancel reads
                    // the pick processor's Detail, Order and PickDetails. The order line itself is
                    // deleted last.
                    _pickP.SetProcessData(ogp.Key.SHIPPING_ORDER_ID, ogp.Key.ORDER_LINE_ID.GetValueOrDefault(), true, true, null);
                    _pickP.Cancel(ogp.ToList());
                    //取消分配
                    allocationProcessor.SetProcessData(_pickP.Detail, true, true, _pickP.Order, true);
                    allocationProcessor.Cancel(_pickP.PickDetails);
                    _outboundInfoService.DeleteShippingOrderDetail(new List<object[]> { new object[] { ogp.Key.SHIPPING_ORDER_ID, ogp.Key.ORDER_LINE_ID.GetValueOrDefault() } }, _unity, _unitOfWork);
                }
                // Changes are committed per order and the order is reloaded, so the totals checked
                // next include the cancellations just made.
                _unitOfWork.Commit();
                _repo.Reload(_pickP.Order);

                // When allocated, picked and shipped totals add up to 0, the order's UDF, process,
                // trade partner and transport rows are deleted. The SHIPPING_ORDER row is deleted
                // last.
                if (CommonMethod.GetDecPlus(_pickP.Order.TOTAL_ALLOCATED_QTY, _pickP.Order.TOTAL_PICKED_QTY, _pickP.Order.TOTAL_SHIPPED_QTY) == 0)
                {
                    //要把订单附属信息删除
                    var main_udfs = "SHIPPING_ORDER_ID";
                    CommonMethod.ExecuteDeleteSqlCommand(_unitOfWork, "SHIPPING_UDF", main_udfs, _pickP.Order.SHIPPING_ORDER_ID);
                    CommonMethod.ExecuteDeleteSqlCommand(_unitOfWork, "SHIPPING_PROCESS_LIST", "ORDER_ID", _pickP.Order.SHIPPING_ORDER_ID);
                    CommonMethod.ExecuteDeleteSqlCommand(_unitOfWork, "SHIPPING_PROCESS", "ORDER_ID", _pickP.Order.SHIPPING_ORDER_ID);
                    CommonMethod.ExecuteDeleteSqlCommand(_unitOfWork, "SHIPPING_TRADE_PARTNER", main_udfs, _pickP.Order.SHIPPING_ORDER_ID);
                    CommonMethod.ExecuteDeleteSqlCommand(_unitOfWork, "SHIPPING_TRANSPORT", main_udfs, _pickP.Order.SHIPPING_ORDER_ID);

                    CommonMethod.ExecuteDeleteSqlCommand(_unitOfWork, "SHIPPING_ORDER", main_udfs, _pickP.Order.SHIPPING_ORDER_ID);

                }
            }

            // A final commit persists the load detail deletions even when no pick details were
            // found.
            _unitOfWork.Commit();
        }

        /// <summary>
        /// 拒收确认校验
        /// </summary>
        /// <returns></returns>
        public bool RefusedConfirm(List<string> pickIdLis)
        {
            // The ids in pickIdLis are matched against SHIPPING_ORDER_ID. Ids with no order are
            // ignored, so an empty or unmatched list returns true.
            var shippingOrders = _repo.GetByQuery<shipping_order>(x => pickIdLis.Contains(x.SHIPPING_ORDER_ID));

            // Any order whose INSPECT_STATUS_SC is not "270" fails the check. All such order ids
            // are listed in the message, joined by "|".
            var RefusedOrders = shippingOrders.Where(d => d.INSPECT_STATUS_SC != "270").ToList();
            if (RefusedOrders.Count > 0)
            {
                throw new BusinessException(C.R("拒收确认失败，请确认当前单据为拒收状态" + string.Join("|", RefusedOrders.Select(d => d.SHIPPING_ORDER_ID))));
            }

            return true;
        }
        /// <summary>
        /// 出库-Jalvavia-推送装车单同步
        /// 定时发送装车单同步Jalvavia出库系统(MOT推单)，每5分钟发送一次
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<UpdateShipmentByWmsLoadingDTOWms> GetLoadOrderSync(SearchParameters search)
        {
            var loadOrderShipmentList = new List<UpdateShipmentByWmsLoadingDTOWms>();

            // Only the page of load orders selected by the search parameters is processed, and an
            // empty page yields an empty list.
            var loadOrderList = _repo.GetByPage<load_order>(search).ToList();
            if (loadOrderList == null || loadOrderList.Count == 0)
            {
                return loadOrderShipmentList;
            }

            foreach (var item in loadOrderList)
            {
                // Loads whose payload has no order_info entries are left out of the result.
                var orderInfo = BuildShipmentInfo(item);
                if (orderInfo.order_info.Any())
                    loadOrderShipmentList.Add(orderInfo);
            }

            return loadOrderShipmentList;
        }

        /// <summary>
        /// 更新装车标记 出库-Jalvavia-推送装车单同步
        /// 外部订单通知更新发送装车单成功状态
        /// </summary>
        /// <param name="loadId"></param>
        /// <returns></returns>
        public bool RefreshLoadOrderSync(string loadId)
        {
            // Setting LOAD_UDF10 to "Y" marks the load as sent. BuildShipmentInfo passes this flag
            // on as SHIPMENT_UDF18.
            var query = _repo.GetByQuery<load_order>(d => d.LOAD_ID == loadId);
            var loadObj = query.FirstOrDefault();
            loadObj.LOAD_UDF10 = "Y";
            _repo.Update(loadObj);
            _unitOfWork.Commit();
            return true;
        }

        /// <summary>
        /// 获取域名信息
        /// </summary>
        /// <returns></returns>
        public string GetDomainName()
        {
            string domainName = string.Empty;
            var whconfig = _unity.Resolve<WHConfigQueryDTO>();
            // The active configuration row matching the current warehouse's WH_ID and WH_GID is
            // selected. When none matches, the domain name returned is null.
            var whConfig = UserInfoServiceProxy.GetInstance().GetWHConfigData(new SearchParameters
            {
                QueryModel = new QueryModel
                {
                    Items = new List<ConditionItem>
                    {
                        new ConditionItem{
                            Field = "IS_ACTIVE",
                            Method = QueryMethod.Equal,
                            Value = "Y"
                        },
                        new ConditionItem{
                            Field = "WH_ID",
                            Method = QueryMethod.Equal,
                            Value = whconfig.WH_ID
                        },
                        new ConditionItem{
                            Field = "WH_GID",
                            Method = QueryMethod.Equal,
                            Value = whconfig.WH_GID
                        }
                    }
                }
            }).FirstOrDefault();
            domainName = whConfig?.DOMAIN_NAME;
            return domainName;
        }

        /// <summary>
        /// 协同中心出库平台Wms预约信息实体类转换
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public UpdateShipmentByWmsLoadingDTOWms BuildShipmentInfo(load_order order)
        {
            var whconfig = _unity.Resolve<WHConfigQueryDTO>();
            // The domain name is looked up once and used both as DOMAIN_NAME and for building
            // order_info.
            var domainName = GetDomainName();
            // A missing LOAD_DATE becomes an empty string. LOAD_UDF2 is sent as SP_UDF_D1 when it
            // parses as a date, otherwise the current time is sent.
            var loadOrderShipment = new UpdateShipmentByWmsLoadingDTOWms
            {
                SHIPMENT_ID = order.EXTERNAL_ORDER_ID,
                LOAD_ID = order.LOAD_ID,
                EQUIPMENT_ID = order.VIN_NUMBER,
                EQUIPMENT_TYPE_ID = order.EQUIPMENT_TYPE_PSC,
                DRIVER_NAME = order.DRIVER_NAME,
                DRIVER_PHONE = order.DRIVER_TEL,
                SP_UDF1 = order.LOAD_UDF1,
                SHIPMENT_UDF6 = order.LOAD_DATE.HasValue ? order.LOAD_DATE.ToString() : string.Empty,
                SHIPMENT_UDF16 = order.LOAD_UDF8,
                SHIPMENT_UDF17 = order.LOAD_UDF9,
                SHIPMENT_UDF18 = order.LOAD_UDF10,
                SP_UDF_D1 = DateTime.TryParse(order.LOAD_UDF2, out DateTime dateTime) ? Convert.ToDateTime(order.LOAD_UDF2) : DateTime.Now,
                REMARK = order.LOAD_REMARK,
                DOMAIN_NAME = domainName,
                deliver_info = DriverInfo(order.LOAD_ID),
                order_info = OrderInfo(order.LOAD_ID, domainName)
            };
            return loadOrderShipment;
        }

        /// <summary>
        /// 送货地对象
        /// </summary>
        /// <param name="loadId"></param>
        /// <returns></returns>
        public List<DeliverInfoByWmsLoadingDTO> DriverInfo(string loadId)
        {
            // One stop is built per load_transfer_detail of the load, with an empty list when
            // there are none. CUSTOMER_ID becomes LOCATION_ID, and LTD_UDF1 to LTD_UDF10 map in
            // order onto SP_STOP_UDF6 to SP_STOP_UDF15.
            List<DeliverInfoByWmsLoadingDTO> deliverInfo = new List<DeliverInfoByWmsLoadingDTO>();
            var loadTransferList = _repo.GetByQuery<load_transfer_detail>(d => d.LOAD_ID == loadId);
            foreach (var item in loadTransferList)
            {
                var driverInfo = new DeliverInfoByWmsLoadingDTO
                {
                    LOCATION_ID = item.CUSTOMER_ID,
                    SP_STOP_UDF6 = item.LTD_UDF1,
                    SP_STOP_UDF7 = item.LTD_UDF2,
                    SP_STOP_UDF8 = item.LTD_UDF3,
                    SP_STOP_UDF9 = item.LTD_UDF4,
                    SP_STOP_UDF10 = item.LTD_UDF5,
                    SP_STOP_UDF11 = item.LTD_UDF6,
                    SP_STOP_UDF12 = item.LTD_UDF7,
                    SP_STOP_UDF13 = item.LTD_UDF8,
                    SP_STOP_UDF14 = item.LTD_UDF9,
                    SP_STOP_UDF15 = item.LTD_UDF10
                };
                deliverInfo.Add(driverInfo);
            }
            return deliverInfo;
        }



    }
}
