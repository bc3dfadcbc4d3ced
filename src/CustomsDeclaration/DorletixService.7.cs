/*
 * Supports outbound warehouse work on shipping orders. It lists a department's active users and
 * assigns them to an order, finds or creates the order's load order, and checks a scanned LPN
 * against open order quantities. It also confirms transfer-detail picks, picks a whole LPN into an
 * order line, parses scanned barcodes and returns order pick info. Reads and writes go through
 * _repo and are persisted by _unitofWork.Commit. Multi-step writes also open an explicit
 * ReadCommitted transaction, and on failure reset the unit of work, roll back and rethrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UnitOfWork;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.CustomsDeclaration.Dorletix;
using SCM.WMS7.DTO.EnumConfig;
using SCM.WMS7.Model.Models;
using SCM.RoleManage.DTO;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx.Extension;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.HttpRequest;
using SCM.WMS7.DTO.Query;
using System.Data;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Deliver;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Api;
using Quantum.Framework.IdEx;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Common.Processor.InventoryProcessor;
using SCM.Contract.WMS7.IService.Enum;
using FunctionStatusProxyService;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DorletixService : BaseService, IDorletixService, IAppService
    {
        /// <summary>
        /// Asks the role-management client for users matching the login user's TTID, the given
        /// department and IsActive "Y". Each user is projected into an anonymous object with
        /// USER_ID, USER_NAME and Department.
        /// </summary>
        public object GetUsers(string department)
        {
            var loginUser = UserContext.GetLoginUser();
            List<object> objs = new List<object>();
            SearchParameters search = new SearchParameters();
            // All users are requested in a single page, so at most 9999 rows come back.
            search.PageInfo.PageSize = 9999;
            search.QueryModel.Items.Add(new ConditionItem { Field = "TTID", Method = QueryMethod.Equal, Value = loginUser.TTID });
            search.QueryModel.Items.Add(new ConditionItem { Field = "DEPARTMENT", Method = QueryMethod.Equal, Value = department });
            search.QueryModel.Items.Add(new ConditionItem { Field = "IsActive", Method = QueryMethod.Equal, Value = "Y" });
            var result = SCMRoleManageClinet.GetInstance().GetUsers(search);
            result.ForEach(obj => objs.Add(new { USER_ID = obj.UserID, USER_NAME = obj.UserName, Department = obj.DEPARTMENT }));
            return objs;
        }

        /// <summary>
        /// Throws when no entry has a non-empty USER_ID; for example [ "", "u1" ] passes this first
        /// test. Then throws if any input user is already assigned to order id. Entries inside the
        /// input list are not compared with each other.
        /// </summary>
        public void CheckInputEmployees(List<EmployDto> employees, List<shipping_order_employee> orderEmployees, string id)
        {
            if (!employees.Any(a => !string.IsNullOrEmpty(a.USER_ID)))
            {
                throw new BusinessException(C.R("提交用户信息为空"));
            }
            foreach (var item in employees)
            {
                if (orderEmployees.Any(a => a.USER_ID == item.USER_ID && a.SHIPPING_ORDER_ID == id))
                {
                    throw new BusinessException(C.R("该用户已指派，请重新选择！"));
                }
            }
        }

        /// <summary>
        /// Loads the order's existing assignments, validates the input against them, then inserts
        /// one assignment row per input user. Each row gets a new GUID, the login user name as
        /// creator and the current time.
        /// </summary>
        public void SaveShippingEmployee(string id, List<EmployDto> inputEmployees)
        {
            var loginUser = UserContext.GetLoginUser();
            var shippingOrder = _repo.Get<shipping_order>(a=>a.SHIPPING_ORDER_ID==id);//同时命中索引加入缓存,缓存避免业务环节切换获取最新数据
            var orderEmployees = _repo.GetByQuery<shipping_order_employee>(a => a.SHIPPING_ORDER_ID == id, true, false);
            CheckInputEmployees(inputEmployees, orderEmployees, id);
            var insertEmployees = new List<shipping_order_employee>();
            foreach (var item in inputEmployees)
            {
                shipping_order_employee orderEmployee = new shipping_order_employee();
                orderEmployee.ID = Guid.NewGuid().ToString();
                orderEmployee.SHIPPING_ORDER_ID = id;
                orderEmployee.CREATED_BY = loginUser.UserName;
                orderEmployee.CREATED_DATE = DateTime.Now;
                orderEmployee.USER_ID = item.USER_ID;
                orderEmployee.USER_NAME = item.USER_NAME;
                orderEmployee.DEPARTMENT = item.DEPARTMENT;
                insertEmployees.Add(orderEmployee);
            }
            // All rows are inserted in one batch, and the Commit persists them together.
            _repo.BatchInsert(insertEmployees.ToArray());
            _unitofWork.Commit();
        }

        /// <summary>
        /// Throws a BusinessException naming the OrderId when the cached related data yields no
        /// order.
        /// </summary>
        private void CheckOrderExist(CacheShippingOrderRelatedData shippingReatedData)
        {
            if (shippingReatedData.GetOrder() == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("SHIPPING_ORDER_ID"), shippingReatedData.OrderId));
            }
        }

        /// <summary>
        /// If a load_order_detail already links this shipping order, the service is initialised
        /// with that LOAD_ID and the existing id is returned. GetOrder must not be null here,
        /// because its SHIPPING_ORDER_ID is read first.
        /// </summary>
        public string GetOrCreateLoadOrder(ILoadOrderService loadOrderService, CacheShippingOrderRelatedData shippingReatedData)
        {
            var loadDetail = _repo.Get<load_order_detail>(a => a.SHIPPING_ORDER_ID == shippingReatedData.GetOrder().SHIPPING_ORDER_ID);
            if (loadDetail != null)
            {
                loadOrderService.Init(loadDetail.LOAD_ID);
                return loadDetail.LOAD_ID;
            };
            var order = shippingReatedData.GetOrder();
            var transport = shippingReatedData.GetTransport();
            var parter = shippingReatedData.GetParter();
            // A new load order is built from the order, transport and partner data. TRAILER_NUMBER
            // goes to VIN_NUMBER, TRAILER_OWNER to DRIVER_TEL and SHIP_NAME to LD_CONTAINER.
            // LOAD_UDF1 keeps the shipping order id, and AddLoadOrder returns the new id.
            LoadOrderEditDTO dTO = new LoadOrderEditDTO()
            {
                CARRIER_ID = parter.CARRIER_ID,
                CARRIER_NAME = parter.CARRIER_NAME,
                VIN_NUMBER = transport.TRAILER_NUMBER,
                DRIVER_NAME = transport.DRIVER_NAME,
                DRIVER_TEL = transport.TRAILER_OWNER,
                EXTERNAL_ORDER_ID = order.EXTERNAL_ORDER_ID,
                LOAD_MODE = LoadOrderMode.ShippingPick,
                LOAD_UDF1 = order.SHIPPING_ORDER_ID,
                LOAD_UDF2 = transport.VOYAGE,
                LD_CONTAINER = transport.SHIP_NAME
            };
            var loadOrderId = loadOrderService.AddLoadOrder(dTO);
            return loadOrderId;
        }

        public void CheckIsPick(CacheShippingOrderRelatedData shippingReatedData, VInventoryQueryDTO inv)
        {
            // Open quantity per line is order minus shipped, picked and allocated. Only lines with
            // a positive open quantity take part in the SKU quantity checks below.
            var totalDetails = shippingReatedData.GetDetails().Where(a => (a.ORDER_QTY - a.SHIPPED_QTY - a.PICKED_QTY - a.ALLOCATED_QTY) > 0);
            // Open quantity summed only over lines with the scanned SKU. For example, a line with
            // ORDER 10, SHIPPED 2, PICKED 3 and ALLOCATED 1 contributes 4; if no line matches, the
            // sum is 0.
            decimal? ToatlSaleQty = totalDetails.Where(a => a.SKU_ID == inv.SKU_ID).Sum(a => (a.ORDER_QTY - a.SHIPPED_QTY - a.PICKED_QTY - a.ALLOCATED_QTY));
            // The LPNs already picked on the order plus the scanned LPN form the set whose
            // LOT_ATTR12 totals are checked.
            var lpnIds = shippingReatedData.GetPicks().Select(a => a.LPN_ID).Distinct().ToList();
            lpnIds.Add(inv.LPN_ID);
            // Only inventory rows with a non-empty LOT_ATTR12 are read, because that field is
            // parsed as a decimal below. A non-numeric value throws a FormatException.
            var invInfos = _repo.GetByQuery<vinventory>(a => lpnIds.Contains(a.LPN_ID) && !string.IsNullOrEmpty(a.LOT_ATTR12), true, true);
            if (!invInfos.Any())
            {
                // The message lists every LPN id that was searched.
                throw new BusinessException(C.R("托盘:" + string.Join(",", lpnIds.ToArray()) + ",没有可拣货的库存信息！"));
            };
            var totalInvQty = invInfos.Sum(a => decimal.Parse(a.LOT_ATTR12));
            // Total ordered quantity across all lines, regardless of SKU or line progress.
            var orderedQty = shippingReatedData.GetDetails().Sum(a => a.ORDER_QTY);
            // Total LOT_ATTR12 excluding the scanned LPN's own value. It is used only to report
            // the remaining quantity in the message on the second check.
            var inventoryQty = totalInvQty - (string.IsNullOrEmpty(inv.LOT_ATTR12) ? 0 : decimal.Parse(inv.LOT_ATTR12));
            // Checks run in order: no open quantity for the SKU, then accumulated LOT_ATTR12 above
            // the ordered total, then scanned available quantity above the open quantity. For
            // example, ordered 100 with a total of 120 that includes 30 from the scanned LPN gives
            // inventoryQty 90, and the message reports 10.
            if (ToatlSaleQty <= 0)
            {
                throw new BusinessException(C.R("该条码对应货品没有可拣货量！"));
            }
            else if (orderedQty < totalInvQty)
            {
                throw new BusinessException(C.R(string.Format("“公重累积量大于订单量，该订单公重待拣量为“{0}”", orderedQty - inventoryQty)));
            }
            else if (inv.AVAILABLE_QTY > ToatlSaleQty)
            {
                throw new BusinessException(C.R("该条码库存量大于可拣货量！"));
            }
        }

        /// <summary>
        /// Selects receipts with status 10, type ProReceipt, an arrival date already reached, a
        /// non-null R_UDF3 and VENDOR_ID equal to line_type, oldest created first. It returns the
        /// first one whose R_UDF3 is a date at or after now, mapped and value-converted, or null if
        /// none qualifies.
        /// </summary>
        public VReceiptListQueryDTO GetDorleTixReceipt(string line_type)
        {
            var now = DateTime.Now;
            var receipts = _repo.GetByQuery<v_receipt_list>(x => (x.RECEIPT_STATUS_SC == 10 && x.RECEIPT_TYPE_SC == "ProReceipt" && x.EXPECTED_ARRIVAL_DATE <= now && x.R_UDF3 != null && x.VENDOR_ID == line_type), true, false).OrderBy(n => n.CREATED_DATE).ToList();
            foreach (var item in receipts)
            {
                DateTime currentTime = DateTime.MinValue;
                // R_UDF3 values that do not parse as a date with the current culture are skipped.
                if (DateTime.TryParse(item.R_UDF3, out currentTime) && currentTime >= now)
                {
                    VReceiptListQueryDTO dto = new VReceiptListQueryDTO();
                    WmsAutoMapper.Mapper.Map(item, dto);
                    dto = dto.ToConvertValue<VReceiptListQueryDTO>(true, 5);
                    return dto;
                }
            }
            return null;
        }

        /// <summary>
        /// Sets OTRD_UDF2 to "Y" on the listed lines of the transfer and commits. When no detail of
        /// the transfer is left without "Y", the header's OTR_UDF1 is set to "Y" as well. An empty
        /// lineIds list changes nothing, and the transaction is disposed without a commit.
        /// </summary>
        public void OtransferDetailPickConfirm(string otransferId, List<decimal> lineIds)
        {
            using (var dbCommitTrans = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    var udfValue = "Y";
                    if (lineIds.Count > 0)
                    {
                        var td = _repo.GetQueryableByQuery<inv_otransfer_detail>(c => c.OTRANSFER_ID == otransferId, false);
                        td.Where(c => lineIds.Contains(c.LINE_ID)).ForEach(c => { c.OTRD_UDF2 = udfValue; });
                        _unitofWork.Commit();
                        // td is a query, so Any runs again after the first Commit, inside the same
                        // transaction.
                        if (!td.Any(c => c.OTRD_UDF2 != udfValue))
                        {
                            var ot = _repo.GetByID<inv_otransfer>(otransferId);
                            ot.OTR_UDF1 = udfValue;
                            _unitofWork.Commit();
                        }
                        dbCommitTrans.Commit();
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        this._unitofWork.Reset();
                        dbCommitTrans.Rollback();
                    }
                    catch (Exception exc)
                    {
                        LogEx.LogDebug(exc.Message);
                    }
                    throw new BusinessException(C.R(ex.Message));
                }
            }
        }

        /// <summary>
        /// Returns the order's lines whose status is New, PartAllocated, Allocated or PartPicked,
        /// projected to anonymous objects for the client.
        /// </summary>
        public List<object> GetPickShippingOrderDetails(string OrderId)
        {
            List<object> objList = new List<object>();
            List<int> status = new List<int>() { OrderStatus.New, OrderStatus.PartAllocated, OrderStatus.Allocated, OrderStatus.PartPicked };
            var dtos = _repo.GetByQuery<v_shipping_detail_list>(x => x.SHIPPING_ORDER_ID == OrderId && status.Contains(x.ORDER_STATUS_SC), true, true);
            foreach (var item in dtos)
            {
                objList.Add(new
                {
                    item.SHIPPING_ORDER_ID,//	出库单号
                    item.LINE_ID,//	明细序号
                    item.OWNER_ID,//	ownerId
                    item.SKU_ID,//	skuId
                    item.SKU_NAME,//	Sku名称
                    item.ORDER_QTY,//	计划量
                    item.PICKED_QTY,//	已拣货量
                    item.LPN_ID,//	lpnid
                    item.ORIGINAL_QTY   //	原始量
                });
            }
            return objList;
        }

        /// <summary>
        /// Picks the whole LPN into the matching open line. It validates the code, locks the order
        /// and then the LPN, checks quantities, builds pick details, then runs allocation and pick
        /// inside one transaction.
        /// </summary>
        public void PickForLpn(string OrderId, string PackageCode)
        {
            // The trimmed code must be at least 10 characters. The untrimmed code is then used as
            // the LPN id.
            CheckPackageCode(PackageCode);
            List<int> status = new List<int>() { OrderStatus.New, OrderStatus.PartAllocated, OrderStatus.Allocated, OrderStatus.PartPicked };
            var lpnNo = PackageCode;
            // The order is locked under "Pick" and the LPN under "ShippingContainerCreate", both
            // scoped to the warehouse. The nested usings release them in reverse order.
            using (var lockr = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Pick", OrderId))
            {
                lockr.SetWhId(CommonMethod.GetWhGid(_unity));
                lockr.Lock();
                using (var lockr1 = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerCreate", lpnNo))
                {
                    lockr1.SetWhId(CommonMethod.GetWhGid(_unity));
                    lockr1.Lock();
                    // Only the first line of the order with that LPN and an open status is
                    // handled.
                    var detail = _repo.GetByQuery<shipping_order_detail>(x => x.SHIPPING_ORDER_ID == OrderId && status.Contains(x.ORDER_STATUS_SC) && x.LPN_ID == lpnNo, true, false).FirstOrDefault();
                    if (detail == null)
                    {
                        throw new BusinessException(C.R("该条码未匹配到拣货任务，请重试!"));
                    }
                    CacheOwnerInfo cacheOwnerInfo = _unity.Resolve<CacheOwnerInfo>();
                    var allocateProcessor = _unity.Resolve<AllocationProcessor>();
                    var pickProcessor = _unity.Resolve<PickProcessor>();
                    var postProcessor = _unity.Resolve<OutboundInfoService>();
                    List<ShippingPickDetailQueryDTO> shippingPickeDetails = new List<ShippingPickDetailQueryDTO>();
                    // Open quantity is order minus allocated, picked and shipped; a result of 0
                    // means the line is done.
                    var orderQty = detail.ORDER_QTY - detail.ALLOCATED_QTY - detail.PICKED_QTY - detail.SHIPPED_QTY;
                    if (orderQty == 0)
                    {
                        throw new BusinessException(C.R("该条码已拣货完成"));
                    }
                    var invAllocateService = _unity.Resolve<InvAllocateService>();
                    invAllocateService.SetSku(cacheOwnerInfo.GetSku(detail.OWNER_ID, detail.SKU_ID));
                    var invs = invAllocateService.GetInvs(new InvKey { LPN_ID = detail.LPN_ID });
                    var allQty = invs.Sum(n => n.AVAILABLE_QTY);
                    // The LPN's available quantity may not exceed the line's open quantity. With
                    // 50 open, an LPN holding 40 passes and one holding 60 is rejected.
                    if (allQty > orderQty)
                    {
                        throw new BusinessException(C.R("库存可用量大于订单数量"));
                    }
                    // Inventory validity checking is turned off before the LPN's inventory is
                    // turned into pick details for the open quantity.
                    allocateProcessor.SetIsCheckInvVaild(false);
                    shippingPickeDetails = allocateProcessor.GenerateShippingPickDetails(new List<shipping_order_detail> { detail }, invs, Convert.ToDecimal(orderQty), false);
                    if (!shippingPickeDetails.Any())
                    {
                        throw new BusinessException(C.R("该条码没有需要处理的数据"));
                    }
                    // One related-data cache registered for the order is shared by both
                    // processors. The pick processor is told not to reload details and to process
                    // regardless of status.
                    var shippingReatedData = _unity.Resolve<CacheShippingOrderRelatedData>();
                    shippingReatedData.Register(OrderId);
                    allocateProcessor.SetRelatedData(shippingReatedData);
                    allocateProcessor.IsUsedNewUpdateOrder = true;
                    pickProcessor.SetRelatedData(shippingReatedData);
                    pickProcessor.SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true });
                    pickProcessor.SetIsProcessIgnoreStatus(true);
                    pickProcessor.IsUsedNewUpdateOrder = true;
                    using (var dbCommitTrans = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            // The pick step consumes allocateProcessor.PickDetails, so allocation
                            // must execute first.
                            allocateProcessor.SetProcessData(shippingPickeDetails);
                            allocateProcessor.Exceute(OrderId);
                            pickProcessor.SetProcessData(allocateProcessor.PickDetails);
                            pickProcessor.Exceute(OrderId);
                            _unitofWork.Commit();
                            dbCommitTrans.Commit();
                        }
                        catch (Exception)
                        {
                            try
                            {
                                this._unitofWork.Reset();
                                dbCommitTrans.Rollback();
                            }
                            catch (Exception exc)
                            {
                                LogEx.LogDebug(exc.Message);
                            }
                            throw;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// A null code fails on Trim before the length check.
        /// </summary>
        private void CheckPackageCode(string PackageCode)
        {
            if (PackageCode.Trim().Length < 10)
            {
                throw new BusinessException(C.R("包条码不得小于10位!"));
            }
        }

        //条码解析
        public object BarCodeParsing(string code, string id)
        {
            // After CheckBarCode, the first 10 characters are the LPN id and the rest is the SKU
            // part; for example "LPN0000001SKU9" gives "LPN0000001" and "SKU9".
            CheckBarCode(code);
            string lpnId = code.Substring(0, 10);
            string skuId = code.Substring(10);
            var order = _repo.Get<v_shipping_list>(a => a.SHIPPING_ORDER_ID == id, false);
            // The first inventory row on that LPN with the order's owner and a positive available
            // quantity is used, so the order must be found.
            var inv = _repo.Get<vinventory>(a => a.LPN_ID == lpnId
            && a.OWNER_ID == order.OWNER_ID
            && a.AVAILABLE_QTY > 0, false);
            CheckBarCodeInv(inv);
            var details = _repo.GetByQuery<v_shipping_detail_list>(a => a.SHIPPING_ORDER_ID == id, true, false);
            // Stock-up rows are filtered by the inventory's SKU, not by the SKU part parsed from
            // the code.
            var stockups = _repo.GetByQuery<shipping_stockup_detail>(a => a.SHIPPING_ORDER_ID == id && a.SKU_ID == inv.SKU_ID, true, false);
            CheckShippingOrder(details, stockups, inv.SKU_ID);
            return new
            {
                inv.LOC,
                lpnId,
                skuId
            };
        }

        /// <summary>
        /// Returns the available inventory for the LPN at the given location and owner as a DTO, or
        /// throws when there is none.
        /// </summary>
        private VInventoryQueryDTO GetInv(string loc, string lpnId, string ownerId)
        {
            var result = new VInventoryQueryDTO();
            var inv = _repo.Get<vinventory>(a => a.LPN_ID == lpnId && a.LOC == loc && a.OWNER_ID == ownerId && a.AVAILABLE_QTY > 0, false);
            if (inv == null)
            {
                throw new BusinessException("该条码没有对应的可用库存！".R());
            }
            else
            {
                return inv.Map<vinventory, VInventoryQueryDTO>();
            }
        }

        public object GetPickShippingOrderInfo(string id)
        {
            var order = _repo.Get<v_shipping_list>(a => a.SHIPPING_ORDER_ID == id, false);
            var orderDto = WmsAutoMapper.Mapper.Map<v_shipping_list, ShippingOrderQueryDTO>(order).ToConvertValue<ShippingOrderQueryDTO>(toText: true);
            var stockups = _repo.GetByQuery<shipping_stockup_detail>(a => a.SHIPPING_ORDER_ID == id, true, false);
            // An empty list means no lines to show, and a header with a zero location count and
            // empty lists is returned.
            List<string> lpn_ids = GetFilterIds(string.Empty,id);

            if (lpn_ids.Count == 0)
                return new
                {
                    orderDto.SHIPPING_ORDER_ID,
                    orderDto.EXTERNAL_ORDER_ID,
                    orderDto.CUSTOMER_ID,
                    orderDto.CUSTOMER_NAME,
                    orderDto.ORDER_TYPE_SC,
                    orderDto.ORDER_STATUS_SC,
                    orderDto.TOTAL_ORDER_QTY,
                    orderDto.TOTAL_PICKED_QTY,
                    orderDto.REQUEST_SHIP_DATE,
                    Loc_count = 0,
                    orderDto.LOC_CONVERGE,
                    Pick_lpns = new List<string>(),
                    Stockup_lpns = new List<object>(),
                };
            // The ids are converted to decimals to match LINE_ID; a non-numeric id throws a
            // FormatException.
            var ints = lpn_ids.Select(c => Convert.ToDecimal(c)).ToList();
            stockups = stockups.Where(a => ints.Contains(a.LINE_ID)).ToList();
            // Only picks that have actually picked something are kept, and Pick_lpns lists each
            // of their LPN ids once.
            var picks = _repo.GetByQuery<shipping_pick_detail>(a => a.SHIPPING_ORDER_ID == id
            && a.PICKED_QTY > 0, true, false);
            // Loc_count counts distinct locations among the filtered stock-up lines; for example
            // locations A, A and B give 2. Stock-up lines are returned ordered by LINE_ID.
            return new
            {
                orderDto.SHIPPING_ORDER_ID,
                orderDto.EXTERNAL_ORDER_ID,
                orderDto.CUSTOMER_ID,
                orderDto.CUSTOMER_NAME,
                orderDto.ORDER_TYPE_SC,
                orderDto.ORDER_STATUS_SC,
                orderDto.TOTAL_ORDER_QTY,
                orderDto.TOTAL_PICKED_QTY,
                orderDto.REQUEST_SHIP_DATE,
                Loc_count= stockups.Select(a=>a.LOC).Distinct().Count(),
                orderDto.LOC_CONVERGE,
                Pick_lpns = picks.Select(a => a.LPN_ID).Distinct().ToList(),
                Stockup_lpns = stockups.Select(a => new
                {
                    a.LINE_ID,
                    a.SKU_ID,
                    a.SKU_NAME,
                    a.LOC,
                    a.STOCKUP_QTY,
                    a.PICKED_QTY,
                }).OrderBy(a=>a.LINE_ID).ToList(),
            };
        }
    }
}
