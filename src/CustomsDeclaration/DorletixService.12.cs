/*
 * Reads shipping-order data through _repo for a picking flow: an order summary with its stockup
 * lines and picked LPNs, barcode parsing into LPN and SKU checked against inventory and order
 * lines, a department user list, employee assignment to an order, and lookup or creation of the
 * order's load order. Every check method throws BusinessException with a localized message, so a
 * caller stops at the first failed check. Only SaveShippingEmployee writes, and it commits through
 * _unitofWork after its checks pass.
 */
using Dapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ModelBase;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.Dorletix;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Input;
using SCM.WMS7.DTO.MobileSubmitDTO.LoadOrderSubmit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.CodeFirst;
using SCM.WMS7.Model.CodeFirst.Order;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.FileUtility;
using SCM.WMS7.Service.Common.MQ;
using SCM.WMS7.Service.Common.Utility;
using SCM.WMS7.Service.Factory;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.MobileService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DorletixService : BaseService, IDorletixService, IAppService
    {
        /// <summary>
        /// Builds an anonymous summary of one shipping order, with its matching stockup lines and
        /// the LPNs already picked for it.
        /// </summary>
        public object GetPickShippingOrderInfo(string id)
        {
            var order = _repo.Get<v_shipping_list>(a => a.SHIPPING_ORDER_ID == id, false);
            var orderDto = WmsAutoMapper.Mapper.Map<v_shipping_list, ShippingOrderQueryDTO>(order).ToConvertValue<ShippingOrderQueryDTO>(isApplyEnum: true);
            var stockups = _repo.GetByQuery<shipping_stockup_detail>(a => a.SHIPPING_ORDER_ID == id, true, false);
            // Each id returned here is later matched against stockup LINE_ID values to pick which
            // stockup lines appear.
            List<string> lpn_ids = GetFilterIds(string.Empty,id);

            // With no ids the summary still comes back, with Loc_count 0 and empty LPN lists, so
            // callers always get the same shape.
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
            // LINE_ID is decimal, so the ids are converted first; a non-numeric id makes
            // Convert.ToDecimal throw a FormatException.
            var ints = lpn_ids.Select(c => Convert.ToDecimal(c)).ToList();
            stockups = stockups.Where(a => ints.Contains(a.LINE_ID)).ToList();
            // Only picks that have actually picked something are kept, and Pick_lpns lists each
            // of their LPN ids once.
            var picks = _repo.GetByQuery<shipping_pick_detail>(a => a.SHIPPING_ORDER_ID == id
            && a.PICKED_QTY > 0, true, false);
            // Loc_count counts distinct locations among the kept stockup lines: lines in locations
            // A, A and B give 2.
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

        //条码解析
        public object BarCodeParsing(string code, string id)
        {
            // Runs before the Substring calls below; a code shorter than 10 characters would make
            // Substring(0, 10) throw.
            CheckBarCode(code);
            // The first 10 characters are the LPN and the rest is the SKU: "ABCDEFGHIJ12345" gives
            // LPN "ABCDEFGHIJ" and SKU "12345".
            string lpnId = code.Substring(0, 10);
            string skuId = code.Substring(10);
            var order = _repo.Get<v_shipping_list>(a => a.SHIPPING_ORDER_ID == id, false);
            // Inventory must belong to the order's owner and have positive available quantity; a
            // missing order throws a NullReferenceException here.
            var inv = _repo.Get<vinventory>(a => a.LPN_ID == lpnId
            && a.OWNER_ID == order.OWNER_ID
            && a.AVAILABLE_QTY > 0, false);
            CheckBarCodeInv(inv);
            var details = _repo.GetByQuery<v_shipping_detail_list>(a => a.SHIPPING_ORDER_ID == id, true, false);
            // Stockups are filtered by the inventory record's SKU, and the same SKU goes to the
            // order check; the returned skuId is the text parsed from the barcode.
            var stockups = _repo.GetByQuery<shipping_stockup_detail>(a => a.SHIPPING_ORDER_ID == id && a.SKU_ID == inv.SKU_ID, true, false);
            CheckShippingOrder(details, stockups, inv.SKU_ID);
            return new
            {
                inv.LOC,
                lpnId,
                skuId
            };
        }


        //条码验码
        public void CheckShippingOrder(List<v_shipping_detail_list> details, List<shipping_stockup_detail> stockups, string skuId)
        {
            // An order with no detail lines is rejected before any quantity check.
            if (!details.Any())
            {
                throw new BusinessException(C.R("该条码货品:" + skuId + "未匹配到对应的出库明细信息"));
            }
            // Remaining quantity is ORDER_QTY minus SHIPPED, PICKED and ALLOCATED; 10-2-3-5 gives
            // 0 and throws, 10-2-3-4 gives 1 and passes, and any single line of the SKU is enough.
            if (!details.Where(a => a.SKU_ID == skuId).Any(a => a.ORDER_QTY - a.SHIPPED_QTY - a.PICKED_QTY - a.ALLOCATED_QTY >0))
            {
                throw new BusinessException(C.R("该条码货品:" + skuId + "没有可拣货数量"));
            }
        }

        //判断条码库存是否正常
        public void CheckBarCodeInv(vinventory inv)
        {
            if (inv == null)
            {
                throw new BusinessException(C.R("该条码没有对应的可用库存！"));
            }
            // The LPN must be wholly available: INV_QTY 5 with AVAILABLE_QTY 3 is rejected.
            if (inv.INV_QTY != inv.AVAILABLE_QTY)
            {
                throw new BusinessException(C.R("该条码可用库存量不等于库存量！"));
            }
        }

        //获取用户
        public object GetUsers(string department)
        {
            var users = new List<object>();
            var user = UserContext.GetLoginUser();
            var pageSerach = new SearchParameters();
            // One page of up to 9999 users is requested, so larger result sets are cut off.
            pageSerach.PageInfo.PageSize = 9999;
            // Users are restricted to the login user's TTID, the given department and IsActive
            // "Y".
            pageSerach.QueryModel.Items.Add(new ConditionItem { Field = "TTID", Method = QueryMethod.Equal, Value = user.TTID });
            pageSerach.QueryModel.Items.Add(new ConditionItem { Field = "DEPARTMENT", Method = QueryMethod.Equal, Value = department });
            pageSerach.QueryModel.Items.Add(new ConditionItem { Field = "IsActive", Method = QueryMethod.Equal, Value = "Y" });
            var list = SCMRoleManageClinet.GetInstance().GetUsers(pageSerach);
            foreach (var items in list)
            {
                // Only the id, name and department of each user go back to the caller.
                users.Add(new
                {
                    items.UserID,
                    items.UserName,
                    items.DEPARTMENT,
                });

            }
            return users;
        }


        public void CheckInputEmployees(List<EmployDto> employees, List<shipping_order_employee> orderEmployees, string id)
        {
            // Throws unless at least one entry has a non-empty USER_ID, so an empty list also
            // throws.
            if (!employees.Any(a => !string.IsNullOrEmpty(a.USER_ID)))
            {
                throw new BusinessException("提交用户信息为空".R());
            }
            foreach (var item in employees)
            {
                // Any input user already assigned to this order rejects the whole batch.
                if (orderEmployees.Any(a => a.USER_ID == item.USER_ID && a.SHIPPING_ORDER_ID == id))
                    throw new BusinessException("该用户已指派，请重新选择！".R());
            }

        }

        /// <summary>
        /// Validates the input against current assignments, then adds one shipping_order_employee
        /// row per input entry.
        /// </summary>
        public void SaveShippingEmployee(string id, List<EmployDto> inputEmployees)
        {
            var user = UserContext.GetLoginUser();
            var order = _repo.Get<shipping_order>(a => a.SHIPPING_ORDER_ID == id, false);
            var employees = _repo.GetByQuery<shipping_order_employee>(a => a.SHIPPING_ORDER_ID == id, true, false);
            CheckInputEmployees(inputEmployees, employees, id);
            List<shipping_order_employee> orders = new List<shipping_order_employee>();
            foreach (var input in inputEmployees)
            {
                var order_employee = new shipping_order_employee();
                // Each row gets a new GUID id and is stamped with the login user's name and the
                // current local time.
                order_employee.ID = Guid.NewGuid().ToString();
                order_employee.SHIPPING_ORDER_ID = id;
                order_employee.CREATED_BY = user.UserName;
                order_employee.CREATED_DATE = DateTime.Now;
                order_employee.USER_ID = input.USER_ID;
                order_employee.USER_NAME = input.USER_NAME;
                order_employee.DEPARTMENT = input.DEPARTMENT;
                orders.Add(order_employee);
            }
            // Rows are inserted together and committed once; a failed check above throws before
            // anything is written.
            _repo.BatchInsert(orders.ToArray());
            _unitofWork.Commit(true);
        }

        private void CheckOrderExist(CacheShippingOrderRelatedData shippingReatedData)
        {
            if (shippingReatedData.GetOrder() == null)
            {
                // The message carries the requested OrderId, since there is no order record to
                // read it from.
                throw new BusinessException(string.Format("{0}[{1}]不存在或已删除".R(), "SHIPPING_ORDER_ID".R(), shippingReatedData.OrderId));
            }
        }



        /// <summary>
        /// Same inventory lookup as barcode parsing but also pinned to a location; returns the
        /// record mapped to VInventoryQueryDTO or throws when none has available quantity.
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

        /// <summary>
        /// Returns the LOAD_ID of the order's load order, creating one in ShippingPick mode when no
        /// load_order_detail row points at the order yet.
        /// </summary>
        public string GetOrCreateLoadOrder(ILoadOrderService loadOrderService, CacheShippingOrderRelatedData shippingReatedData)
        {
            // GetOrder() must return an order here, or this line throws a NullReferenceException.
            var load = _repo.Get<load_order_detail>(a => a.SHIPPING_ORDER_ID == shippingReatedData.GetOrder().SHIPPING_ORDER_ID, false);
            if (load != null)
            {
                // An existing load order is passed to Init before its id is returned; a new one
                // comes from AddLoadOrder's return value.
                loadOrderService.Init(load.LOAD_ID);
                return load.LOAD_ID;
            }
            var order = shippingReatedData.GetOrder();
            var transport = shippingReatedData.GetTransport();
            var ptner = shippingReatedData.GetParter();
            // Carrier fields come from the partner record and vehicle fields from the transport
            // record; LOAD_UDF1 holds the shipping order id and LOAD_UDF2 the voyage.
            return loadOrderService.AddLoadOrder(new DTO.Edit.LoadOrderEditDTO()
            {
                CARRIER_ID = ptner.CARRIER_ID,
                CARRIER_NAME = ptner.CARRIER_NAME,
                VIN_NUMBER = transport.TRAILER_NUMBER,
                DRIVER_NAME = transport.DRIVER_NAME,
                DRIVER_TEL = transport.TRAILER_OWNER,
                EXTERNAL_ORDER_ID = order.EXTERNAL_ORDER_ID,
                LOAD_MODE = LoadOrderMode.ShippingPick,
                LOAD_UDF1 = order.SHIPPING_ORDER_ID,
                LOAD_UDF2 = transport.VOYAGE,
                LD_CONTAINER = transport.SHIP_NAME
            });
        }
    }
}
