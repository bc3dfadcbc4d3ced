using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Views;
using SCM.WMS7.DTO.Enum;
using Quantum.Framework;
using SCM.WMS7.Service.Tools;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api.Jalvavia;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.RoleManage.IService.Proxy;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// Jalvavia业务
    /// </summary>
    public partial class JalvaviaService : BaseService, IJalvaviaService
    {
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        private WHConfigQueryDTO _whModel;
        private ISkuPackService _skuPackService;
        private CacheOwnerInfo _cacheOwnerInfo;
        private ShippingContainerEditDTO _containerInfo;
        private OutboundInfoService _outboundInfoService = null;
        /// <summary>是否按批次属性条件过滤分配库存</summary>
        private bool isFilterInventoryBySkuLotattribute;
        /// <summary>记录操作后结果</summary>
        private List<SyncResult> generatePickDetailBySkuResult = new List<SyncResult>();

        public JalvaviaService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _whModel = CommonMethod.GetWh(unity);
            _skuPackService = unity.Resolve<ISkuPackService>();
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            _outboundInfoService = unity.Resolve<OutboundInfoService>();
        }

        public void SetContainerInfo(ShippingContainerEditDTO containerInfo)
        {
            this._containerInfo = containerInfo;
        }

        // Dispatch装车业务
#if CANNOT_COMPILE // never called; AllocateAndPick and GenerateSaveLoadOrderDetails are written nowhere in the tree
        public LPNPickLoadResultDataDTO LPNPickLoad(string loadId, string lpnId)
        {
            //  验证库存中是否存在LPN
            var inventoryList = _repo.GetByQuery<vinventory>(x => x.LPN_ID == lpnId, true).ToList();
            var receiptIds = inventoryList.Select(s => s.RECEIPT_ID).Distinct().ToList();
            // A pallet must map to exactly one receipt. An empty inventory result and a
            // mixed-receipt pallet fail with the same message.
            if (!inventoryList.Any() || receiptIds.Count != 1)
            {
                throw new BusinessException($"{"托盘" + lpnId + "在库存中不存在或者托盘上存在多个入库单"}".R());
            }
            var receiptId = receiptIds.First();
            //  验证托盘关联的入库单已经执行入库
            var rpListlist = _repo.GetByQuery<receipt_process_list>(r => r.RECEIPT_ID == receiptId, true).ToList();
            if (rpListlist == null || !rpListlist.Any())
            {
                throw new BusinessException(("托盘" + lpnId + "对应的入库单" + receiptId + "不存在入库流程").R());
            }
            // The receipt's process must include a putaway step; a receipt that skips putaway
            // cannot be loaded.
            if (!rpListlist.Select(s => s.EXECUTE_RPSTEP_SC).Distinct().ToList().Contains(ReceiptStep.Putaway))
            {
                throw new BusinessException(("托盘" + lpnId + "对应的入库单" + receiptId + "不存在上架流程").R());
            }
            //  验证托盘关联的入库单上架明细完全上架
            var putAwayList = _repo.GetByQuery<putaway_detail>(p => p.RECEIPT_ID == receiptId && p.LPN_ID == lpnId, true).ToList();
            if (!putAwayList.Any())
            {
                throw new BusinessException(("托盘" + lpnId + "对应的入库单" + receiptId + "没有上架明细").R());
            }
            // Any putaway line for this pallet not in Complete status blocks loading. The
            // offending line ids are listed comma-separated in the error.
            var putawayLineIds = putAwayList.Where(s => s.PT_STATUS_SC != PutawayStatus.Complete).Select(s => s.LINE_ID).Distinct().ToList();

            if (putawayLineIds.Any())
            {
                var putawayLineIdstr = string.Join(",", putawayLineIds.ToArray());
                throw new BusinessException(("托盘" + lpnId + "对应的入库单" + receiptId + "中,上架明细行号：" + putawayLineIdstr + "未上架").R());
            }
            // 验证库存数据存在
            var inventoryAvailablelist = inventoryList.Where(s => s.INV_QTY > 0).ToList();
            if (!inventoryAvailablelist.Any())
            {
                throw new BusinessException($"{"托盘在库存中不存在".R()}");
            }
            //  验证装车单存在
            var loadOrder = _repo.GetByID<load_order>(loadId);
            if (loadOrder == null)
            {
                throw new BusinessException("装车单:" + loadId + ",在当前系统不存在");
            }
            if (string.IsNullOrEmpty(loadOrder.DELIVERY_DC))
            {
                throw new BusinessException("装车单:" + loadId + ",交仓DC不能为空");
            }
            // Used only to show the DC's display name in the error.
            var sysCodeSetting = new SysCodeSetting("DeliveryDC", _unity);
            //  验证交仓DC是否满足
            var invDCList = inventoryList.Select(s => s.LOT_ATTR03).Distinct().ToList();
            // DELIVERY_DC is a comma-separated list, and every DC found on the pallet must appear
            // in it. For example, with "DC1,DC2" a pallet of DC1 passes, while a pallet mixing DC1
            // and DC3 fails on DC3.
            var lodDCList = loadOrder.DELIVERY_DC.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            foreach (var invDC in invDCList)
            {
                if (!lodDCList.Contains(invDC))
                {
                    throw new BusinessException("装车单:" + loadId + ",库存交仓DC[" + sysCodeSetting.GetDetailName(invDC) + "]不满足条件");
                }
            }
            // Order creation, allocation and load-line creation run in one transaction, so a
            // failure in any step leaves none of them saved.
            using (var tran = _unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // 创建交接单、出库单、出库单明细
                    var slist = AddShippingLoadDatas(loadOrder, inventoryList);
                    // 将库存分配到出库单
                    AllocateAndPick(slist);
                    // 生成装车单明细
                    GenerateSaveLoadOrderDetails(loadOrder, slist);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        // A failure while rolling back is only logged, so the caller still sees
                        // the original exception.
                        tran.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    throw ex;
                }
            }
            // The totals are read after the transaction has finished, so they include this scan.
            return GetLoadQty(loadId, lpnId);
        }
#endif

#if CANNOT_COMPILE // called only by the uncalled LPNPickLoad above; it runs GenerateShippingOrder and GenerateShippingPickDetails, left out below
        private List<ShippingPickDetailQueryDTO> AddShippingLoadDatas(load_order lOrder, List<vinventory> inventoryList)
        {
            var result = new List<ShippingPickDetailQueryDTO>();
            // One shipping order is built per LOT_ATTR05 value, which is also used as the order's
            // external order id. A pallet holding two such values therefore yields two orders.
            foreach (var group in inventoryList.GroupBy(g => g.LOT_ATTR05))
            {
                // 创建出库单
                var order = GenerateShippingOrder(lOrder, group.First());
                // 创建出库单明细
                var sOrderDetails = GenerateShippingOrderDetails(order, group.ToList());
                // 创建出库单拣货
                var sps = GenerateShippingPickDetails(sOrderDetails, group.ToList());
                result.AddRange(sps);
            }
            return result;
        }
#endif

#if CANNOT_COMPILE // called only by AddShippingLoadDatas (left out); the field _invFileds (which inventory fields to copy) is written nowhere in the tree
        private List<ShippingPickDetailQueryDTO> GenerateShippingPickDetails(List<ShippingOrderDetailEditDTO> sOrderDetails, List<vinventory> invDatas)
        {
            // One pick number is reserved per inventory row. The select below takes the head of
            // the list and removes it, so each detail gets a distinct number, in order. This
            // relies on there being no more details than inventory rows.
            var nums = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PICK_DETAIL", invDatas.Count, null, _whModel);
            return sOrderDetails.Select(f =>
            {
                var detail = new ShippingPickDetailQueryDTO()
                {
                    SHIPPING_ORDER_ID = f.SHIPPING_ORDER_ID,
                    ORDER_LINE_ID = f.LINE_ID,
                    PICK_ID = nums.First()
                };
                detail.Extend(f);
                // Each order detail must have an inventory row with the same lot, location, pallet
                // and case. First throws if none matches, so the detail rows and invDatas must
                // come from the same inventory snapshot.
                var inv = invDatas.First(f1 => f1.LOT == f.LOT && f1.LOC == f.LOC && f1.LPN_ID == f.LPN_ID && f1.CASE_ID == f.CASE_ID);
                detail.Extend(inv, fieldNames: _invFileds.ToArray());
                // The allocated quantity is the row's whole available quantity. A null
                // availability counts as 0.
                detail.ALLOCATED_QTY = inv.AVAILABLE_QTY ?? 0;
                nums.RemoveAt(0);
                return detail;
            }).ToList();
        }
#endif

        // 重置出库单状态
        private void ResetShippingOrderStatus(string id)
        {
            var sList = _repo.GetByQuery<shipping_process_list>(x => x.ORDER_ID == id, true).ToList();
            foreach (var shippingList in sList)
            {
                // Only the Picked and Allocated process steps go back to Processing and have their
                // end date cleared. Other steps keep their state.
                if (shippingList.EXECUTE_OPSTEP_SC == OrderStatus.Picked || shippingList.EXECUTE_OPSTEP_SC == OrderStatus.Allocated)
                {
                    shippingList.PROCESS_STATUS = ProcessStatus.Processing;
                    shippingList.EXECUTE_E_DATE = null;
                    _repo.Update(shippingList);
                }
            }
            var sprocess = _repo.GetByID<shipping_process>(id);
            if (sprocess != null)
            {
                sprocess.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(id, sprocess.ORDER_OPERATION_FLOW, sList, "OT", false);
                _repo.Update(sprocess);
            }
            // This commits the unit of work inside the caller's open database transaction. If the
            // caller rolls back, this reset is undone too.
            _unitOfWork.Commit(true);
        }

        // 创建出库单
#if CANNOT_COMPILE // called only by AddShippingLoadDatas (left out); SaveShippingOrder has no isSaveCustomOrderStatus form anywhere in the tree
        private ShippingOrderEditDTO GenerateShippingOrder(load_order lOrder, vinventory invData)
        {
            var noAllocatedAndPick = new List<int>() { CommonStatus.Cancelled, CommonStatus.Closed, OrderStatus.PartShipped, OrderStatus.Shipped };
            // An open shipping order for the same external order on this load (waybill number =
            // load id) is reused, so rescanning does not duplicate orders. Orders that are
            // cancelled, closed, part-shipped or shipped do not count and cause a new order to be
            // created.
            var shipOrders = _repo.Get<v_shipping_list>(a => a.EXTERNAL_ORDER_ID == invData.LOT_ATTR05 && a.WAYBILL_NO == lOrder.LOAD_ID && !noAllocatedAndPick.Contains(a.ORDER_STATUS_SC), false);
            if (shipOrders != null)
            {
                // The reused order's picked and allocated steps are reopened before new allocation
                // is added to it.
                ResetShippingOrderStatus(shipOrders.SHIPPING_ORDER_ID);
                return WmsAutoMapper.Mapper.Map<v_shipping_list, ShippingOrderEditDTO>(shipOrders);
            }
            var rOrder = _repo.Get<v_receipt_list>(q => q.EXTERNAL_RECEIPT_ID == invData.LOT_ATTR05, true);
            var sOrder1 = _repo.GetByID<vendor>(invData.VENDOR_ID);
            var sOrder = new ShippingOrderEditDTO
            {
                SHIPPING_ORDER_ID = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER", _whModel),
                OWNER_ID = invData.OWNER_ID,
                EXTERNAL_ORDER_ID = invData.LOT_ATTR05,
                WAYBILL_NO = lOrder.LOAD_ID,
                ORDER_TYPE_SC = invData.LOT_ATTR04,
                RETURN_VENDOR_ID = invData.VENDOR_ID,
                RETURN_VENDOR_NAME = sOrder1?.VENDOR_NAME,
                REQUEST_SHIP_DATE = lOrder.ACTUAL_SHIP_DATE ?? default(DateTime),
                CUSTOMER_ID = invData.LOT_ATTR03
            };
            if (rOrder != null)
            {
                sOrder.SO_UDF25 = rOrder.R_UDF25;
                sOrder.SO_UDF26 = rOrder.R_UDF26;
                sOrder.SO_UDF27 = rOrder.R_UDF27;
                sOrder.SO_UDF28 = rOrder.R_UDF28;
            }
            var ss = _outboundInfoService.SaveShippingOrder(string.Empty, new List<object>() { sOrder }, _unity, isSaveCustomOrderStatus:true);
            if (ss.Any())
            {
                // Each failure returned by the save is a list whose first item is the order DTO
                // and whose last item is the message. Any failure aborts the scan.
                var sCode = ss.Select(s => string.Format("CustomsDeclaration_000182".R(),
                    ((s as List<object>).First() as ShippingOrderEditDTO).EXTERNAL_ORDER_ID,
                    (s as List<object>).Last().ToString())).ToList();
                throw new BusinessException(string.Format("CustomsDeclaration_000176".R(), string.Join(";",
                    sCode.ToArray())));
            }
            return sOrder;
        }
#endif

        //  取消装车
        public LPNPickLoadResultDataDTO CancelLPNPickLoadScan(string loadId, string lpnId)
        {
            //  取消pick的信息的条件
            var loadDetailList = _repo.GetByQuery<load_order_detail>(x => x.LOAD_ID == loadId && x.LPN_ID == lpnId && x.LOAD_STATUS == LoadOrderStatus.New.ToString(), true).ToList();
            // Only load lines still in New status for this pallet can be cancelled. Otherwise
            // nothing changes.
            if (!loadDetailList.Any())
            {
                throw new BusinessException($"装车明细不是开放状态，不能取消扫描".R());
            }
            using (var tran = _unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    CancelPickAndAllocate(loadId, loadDetailList);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Pending unit-of-work changes are reset before rolling back, so a failed
                        // cancel does not leave tracked changes behind for a later commit.
                        _unitOfWork.Reset();
                        tran.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    throw ex;
                }
            }
            return GetLoadQty(loadId, lpnId);
        }

        private LPNPickLoadResultDataDTO GetLoadQty(string loadId, string lpnId)
        {
            // The totals come from a repository resolved from a child container for the warehouse
            // rather than from _repo.
            using (var temp = UnityTool.GetCreateChildContainer(CommonMethod.GetWh(_unity))) 
            {
                var items = temp.Resolve<CrudRepositoryBase>().GetByQuery<load_order_detail>(x => x.LOAD_ID == loadId, true);
                // LPN_QTY counts distinct pallets on the whole load, not only this one.
                // TOTAL_LOAD_QTY sums planned quantities, so two lines for one pallet of 10 and 5
                // give LPN_QTY 1 and total 15.
                var count = items.Select(x => x.LPN_ID).Distinct().Count();     
                var quantity = items.Sum(x => x.PLAN_LOAD_QTY);
                return new LPNPickLoadResultDataDTO()
                {
                    LOAD_ID = loadId,
                    LPN_QTY = count,
                    TOTAL_LOAD_QTY = Convert.ToInt32(quantity),
                    CUSTOMER_ID = items.FirstOrDefault()?.CUSTOMER_ID,
                };
            }
        }

        /// <summary>
        /// 出库单拒收确认
        /// </summary>
        public bool RefusedConfirm(List<string> pickIdLis)
        {
            // Every listed order must have inspect status "270", which the message calls the
            // refused state. A single mismatch fails the whole call, and the error lists the order
            // ids separated by "|". Nothing is written either way.
            var result = _repo.GetByQuery<shipping_order>(x => pickIdLis.Contains(x.SHIPPING_ORDER_ID)).FindAll(d => d.INSPECT_STATUS_SC != "270");
            if (result.Count > 0)
                throw new BusinessException(("拒收确认失败，请确认当前单据为拒收状态" + string.Join("|", result.Select(d => d.SHIPPING_ORDER_ID))).R());
            return true;
        }

#if CANNOT_COMPILE // never called; it runs BuildShipmentInfo, left out below
        /// <summary>
        /// WM-357-电子塔获取同步装车单接口
        /// </summary>
        public List<UpdateShipmentByWmsLoadingDTOWms> GetLoadOrderSync(SearchParameters search)
        {
            var result = new List<UpdateShipmentByWmsLoadingDTOWms>();
            // Only the requested page of load orders is processed.
            var loads = _repo.GetByPage<load_order>(search, "", false).ToList();
            foreach (var load in loads)
            {
                var item = BuildShipmentInfo(load);
                // Loads that produce no order info are left out of the result.
                if (item.order_info.Any())
                {
                    result.Add(item);
                }
            }
            return result;
        }
#endif

        /// <summary>
        /// WM-358-获取同步装车单接口修改
        /// </summary>
        public bool RefreshLoadOrderSync(string loadId)
        {
            var item = _repo.GetByQuery<load_order>(d => d.LOAD_ID == loadId).FirstOrDefault();
            // Sets LOAD_UDF10 to "Y" on the load and commits immediately.
            item.LOAD_UDF10 = "Y";
            _repo.Update(item);
            _unitOfWork.Commit(true);
            return true;

        }

        /// <summary>
        /// WM-44-获取司机信息
        /// </summary>
        public List<DeliverInfoByWmsLoadingDTO> DriverInfo(string loadId)
        {
            var result = new List<DeliverInfoByWmsLoadingDTO>();
            // Returns one entry per transfer detail row (stop) on the load. A load with no rows
            // gives an empty list.
            var loadInfos = _repo.GetByQuery<load_transfer_detail>(d => d.LOAD_ID == loadId);
            foreach (var item in loadInfos)
            {
                result.Add(new DeliverInfoByWmsLoadingDTO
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
                });
            }
            return result;
        }

        /// <summary>
        /// 取消LPN装车
        /// </summary>
        public void CancelLPNPickLoad(string loadId)
        {
            var loadService = _unity.Resolve<ILoadOrderService>();
            // The load header cancel and the pick and allocation cancels share one database
            // transaction, so they succeed or fail together.
            using (var tran = _unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    //删除装车信息
                    var loadObj = _repo.GetByID<load_order>(loadId);

                    if (loadObj is null)
                    {
                        throw new BusinessException(C.R("Outbound_000006"));
                    }

                    // The header is cancelled before its details are read and the picks under them
                    // are undone.
                    loadService.CancelLoadMain(loadObj);

                    //获取装车明细信息，删除拣货信息、分配信息
                    var loadDetails = _repo.GetByQuery<load_order_detail>(x => x.LOAD_ID == loadId);
                    CancelPickAndAllocate(loadId, loadDetails);

                    tran.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        // The unit of work is reset before rollback, so its pending tracked
                        // changes are not saved again later. A failure during rollback is only
                        // logged, and the original exception is what propagates.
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

        private void CancelPickAndAllocate(string loadId, List<load_order_detail> loadDetails)
        {
            AllocationProcessor allocationProcessor = this._unity.Resolve<AllocationProcessor>();
            PickProcessor _pickP = this._unity.Resolve<PickProcessor>();

            var lineIds = loadDetails.Select(x => x.LINE_ID).ToList();
            //删除装车明细信息,并将装车明细信息的拣货记录的状态改为Allocate
            var loadService = this._unity.Resolve<ILoadOrderService>();
            // The load service is initialised for this load before its details are deleted.
            loadService.Init(loadId);
            loadService.DeleteLoadDetails(loadDetails);

            List<string> pickIds = loadDetails.Select(x => x.PICK_ID).Distinct().ToList();
            var pickDetails = _repo.GetByQuery<shipping_pick_detail>(q => pickIds.Contains(q.PICK_ID));
            var pickGroup = pickDetails.GroupBy(g => g.SHIPPING_ORDER_ID);
            // Work is grouped per shipping order. Both processors are reset so detail state from
            // the previous order does not carry over.
            foreach (var sDetails in pickGroup)
            {
                allocationProcessor.ResetDetailInfo();
                _pickP.ResetDetailInfo();
                var plistGroup = sDetails.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.ORDER_LINE_ID });
                foreach (var ogp in plistGroup)
                {
                    // The pick cancel runs first, because the allocation cancel is fed the detail,
                    // order and pick details that the pick processor has just loaded.
                    _pickP.SetProcessData(ogp.Key.SHIPPING_ORDER_ID, ogp.Key.ORDER_LINE_ID.GetValueOrDefault(), true, true, null);
                    _pickP.Cancel(ogp.ToList());
                    //取消分配
                    allocationProcessor.SetProcessData(_pickP.Detail, true, true, _pickP.Order, true);
                    allocationProcessor.Cancel(_pickP.PickDetails);
                    // The order line itself is removed once its picks and allocations are undone.
                    _outboundInfoService.DeleteShippingOrderDetail(new List<object[]> { new object[] { ogp.Key.SHIPPING_ORDER_ID, ogp.Key.ORDER_LINE_ID.GetValueOrDefault() } }, _unity, _unitOfWork);
                }
                // The Commits in this method run while the caller's transaction is open.
                _unitOfWork.Commit();
                // The order is reloaded so the totals checked below reflect the cancellations just
                // committed.
                _repo.Reload(_pickP.Order);

                // When the order has nothing allocated, picked or shipped left, its dependent
                // tables are cleared first and the SHIPPING_ORDER header is deleted last.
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

            _unitOfWork.Commit();
        }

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
            List<string> skuIds = inventoryList.Select(s => s.SKU_ID).Distinct().ToList();

            var skuDatas = _repo.GetByQuery<sku>(q => q.OWNER_ID == ownerId && skuIds.Contains(q.SKU_ID));

            List<string> vendorids = inventoryList.Select(s => s.VENDOR_ID).Distinct().ToList();

            var vendorDatas = _repo.GetByQuery<vendor>(q => vendorids.Contains(q.VENDOR_ID));

            // The pack ids must be registered before the projection below, because TransferQty and
            // TransferRateAccurate read units through _skuPackService.
            _skuPackService.Register(skuDatas.Select(s => s.PACK_ID).Distinct().ToList());  //初始化单位缓存
            // One detail is built per inventory row, not per SKU, so two rows of the same SKU give
            // two lines. LINE_ID increments as ToList runs, so the numbers follow the order of
            // inventoryList. Each line appoints the row's full AVAILABLE_QTY, with null counted as
            // 0.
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
                UOM_RATE = AppCore.GetInstance().TransferRateAccurate(_skuPackService, _repo.GetByQuery<sku>(x => x.SKU_ID == m.SKU_ID).First()?.PACK_ID, _repo.GetByQuery<sku>(x => x.SKU_ID == m.SKU_ID).First()?.STANDARD_UOM, skuDatas.Where(s => s.SKU_ID == m.SKU_ID).FirstOrDefault()?.DEFAULT_UOM, PackType.M),
                APPOINT_QTY = m.AVAILABLE_QTY.GetValueOrDefault(),
                APPOINT_DETAIL_VALUE = m.AVAILABLE_QTY.GetValueOrDefault() * sOrder.ORDER_VALUE,
                OTHER_REF2 = skuDatas.Where(s => s.SKU_ID == m.SKU_ID).FirstOrDefault()?.SKU_UDF1,
                TARE_WEIGHT = skuDatas.Where(s => s.SKU_ID == m.SKU_ID).FirstOrDefault()?.SKU_UDF3,
                SKU_TAX_RATE = skuDatas.Where(s => s.SKU_ID == m.SKU_ID).FirstOrDefault()?.SKU_UDF9,
                STANDARD_QTY = m.AVAILABLE_QTY.GetValueOrDefault(),
                LINE_UDF1 = m.SERIAL_NUMB
            }).ToList();
            // Any entry returned is a failed line. Its first element is the detail DTO and its
            // last is the message. Any failure throws before the commit below, so nothing from
            // this call is committed.
            var list = _outboundInfoService.SaveShippingOrderDetail(string.Empty, shippingOrderDetails.ToList<object>(), SCM.WMS7.DTO.AutoMapper.WmsAutoMapper.Mapper.Map<ShippingOrderEditDTO, shipping_order>(sOrder), _unity, _unitOfWork, null, null, null, null, false, false, true);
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
        /// 获取域名信息
        /// </summary>
        /// <returns></returns>
        public string GetDomainName()
        {
            string domainName = string.Empty;
            var whconfig = _unity.Resolve<WHConfigQueryDTO>();
            // The active configuration must match both WH_ID and WH_GID of the current warehouse.
            // If there is no match, the result is null.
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

#if CANNOT_COMPILE // called only by the uncalled GetLoadOrderSync (and the repeat JalvaviaService.10, not built); OrderInfo (the load's order info text) is written nowhere in the tree
        /// <summary>
        /// 协同中心出库平台Wms预约信息实体类转换
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public UpdateShipmentByWmsLoadingDTOWms BuildShipmentInfo(load_order order)
        {
            var whconfig = _unity.Resolve<WHConfigQueryDTO>();
            // The domain name is looked up once per load and passed to the order lines as well.
            var domainName = GetDomainName();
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
#endif
    }
}
