/*
 * Reads shipped serial history rows through GetShipSerialHistory and groups them by shipping
 * order. It bulk-loads the matching orders, customers, SKUs and order lines once, then walks each
 * order in pages of maxCount rows. For each page it fetches QR rows from the dbconnQr2 database
 * and builds one field dictionary per serial. It marks each converted history row and matched QR
 * row, then passes the page to ExtSyncQrList with the warehouse unit of work.
 * GetShippingorderdetailDtos supplies the order lines whose shipped quantities are summed per
 * serial.
 */
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Repository;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Util;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Reads unconverted shipped serial history, groups it by shipping order, enriches each
        /// serial and hands each page to ExtSyncQrList. The returned list is always empty: result
        /// is never filled.
        /// </summary>
        private List<string> SyncSerialHistory(string token, WHConfigQueryDTO wareHouse, WHConfigQueryDTO dbconnQr2, int maxCount, string ownerIds, string exOrderTypes, string url, string whereexecDays)
        {
            var result = new List<string>();
            LogEx.LogInfo("处理销售发货数据 S ");
            var wareHouseEx = wareHouse;
            LogEx.LogInfo(("仓库id:【" + wareHouse.WH_ID + "】开始获取shipping_serial_detail_history数据"));
            LogEx.LogInfo(("参数不需要同步的订单类型:【" + exOrderTypes + "】"));
            // The initial value is never read: time only serves as the out target of
            // DateTime.TryParse when work_time is built.
            var time = Convert.ToDateTime("2000-09-09 09:09:09");
            // Passing the local copy by ref means that if the callee reassigns it, the wareHouse
            // parameter used in every log line keeps its value.
            using (var childContainer = Tools.UnityTool.GetCreateChildContainer(ref wareHouseEx))
            {
                var _crudRepositoryBase = childContainer.Resolve<CrudRepositoryBase>();
                // The repository and unit of work come from the same child container, and this
                // unit of work is later handed to ExtSyncQrList for every page.
                var _unitOfWork = childContainer.Resolve<UnitOfWork<scmwmsContext>>();
                var serialHistory = GetShipSerialHistory(_crudRepositoryBase, ownerIds, exOrderTypes, whereexecDays);
                LogEx.LogInfo(string.Format("GetSerialHistory总共:{0} 序列号数据。", serialHistory.Count()));
                // 根据 OrderID 进行分组，得到每个 OrderID 对应的历史数据列表
                var groupedByOrderID = serialHistory.GroupBy(x => x.SHIPPING_ORDER_ID)
                                                     .ToDictionary(
                                                         s => s.Key,                       // OrderID
                                                         s => s.ToList()                   // 对应的历史数据列表
                                                     );
                var orderIds = serialHistory.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                // One query loads all orders instead of one query per order; serials whose order
                // is not found here are skipped further down.
                var orderDatas = _crudRepositoryBase.GetQueryableByQuery<shipping_order>(a => orderIds.Contains(a.SHIPPING_ORDER_ID), false).ToList();
                var customerIds = orderDatas.Select(s => s?.shipping_trade_partner.CUSTOMER_ID).Distinct().ToList();
                var customerDatas = _crudRepositoryBase.GetQueryableByQuery<customer>(a => customerIds.Contains(a.CUSTOMER_ID), true).ToList();
                // Maps each shipping order to its customer's CUSTOMER_UDF19, or null when the
                // customer is missing; a "Y" here makes the order remark get sent. ToDictionary
                // throws if orderDatas holds the same SHIPPING_ORDER_ID twice.
                var customers = orderDatas.ToDictionary(k => k.SHIPPING_ORDER_ID, v =>
                {
                    var customer = customerDatas.FirstOrDefault(f => f.CUSTOMER_ID == v.shipping_trade_partner.CUSTOMER_ID);
                    return (customer?.CUSTOMER_UDF19);
                });
                var ownerids = groupedByOrderID.SelectMany(s => s.Value.Select(s1 => s1.OWNER_ID)).Distinct().ToList();
                var skuids = groupedByOrderID.SelectMany(s => s.Value.Select(s1 => s1.SKU_ID)).Distinct().ToList();
                // Owners and SKUs are filtered separately, so this can return extra owner/SKU
                // pairs; the exact pair is matched per serial when sku_name is chosen.
                var skudatas = _crudRepositoryBase.GetQueryableByQuery<sku>(a => ownerids.Contains(a.OWNER_ID) && skuids.Contains(a.SKU_ID), false).ToList();
                var orderdetails = GetShippingorderdetailDtos(_crudRepositoryBase, orderIds);
                foreach (var item in groupedByOrderID)
                {
                    var OrderID = item.Key;
                    // An exception anywhere in one order is logged with its order ID, and the loop
                    // moves on to the next order.
                    try
                    {

                        var datas = item.Value;
                        //读取qr，同时获取订单，产品数据              
                        LogEx.LogInfo(("开始处理订单:" + OrderID + " ......"));
                        var ownerID = datas.Select(s => s.OWNER_ID).Distinct().FirstOrDefault();
                        var skuIds = datas.Select(s => s.SKU_ID).Distinct().ToList();
                        // Sorting must come before paging, because Skip/Take rely on this order to
                        // give each page a distinct chronological slice.
                        datas = datas.OrderBy(d => d.CREATED_DATE).ToList();
                        var pages = GetPages2(datas, maxCount);
                        LogEx.LogInfo(string.Format("订单:{0},总共:{1} 序列号数据,分{2}条每页共{3}页循环处理", OrderID, datas.Count(), maxCount, pages));
                        for (var i = 1; i <= pages; i++)
                        {
                            // With maxCount 500, 1200 rows and 3 pages, page 1 takes rows 0–499,
                            // page 2 takes 500–999 and page 3 takes 1000–1199.
                            var pagedata = datas.Skip((i - 1) * maxCount).Take(maxCount).ToList();
                            if (pagedata != null && pagedata.Count > 0)
                            {
                                // Both maps get at most one key, "S": SyncQRList holds the QR
                                // entities to update, and SyncQR holds the row dictionaries to
                                // write.
                                var SyncQRList = new Dictionary<string, List<sku_tc_qr>>();//写入条码临时表
                                var SyncQR = new Dictionary<string, List<Dictionary<string, object>>>();//写入qr表
                                var datasusse = new List<sku_tc_qr>();
                                var datassSucc = new List<Dictionary<string, object>>();
                                LogEx.LogInfo(string.Format("仓库id:【{0}】shipping_serial_detail_history数据: {1}", wareHouse.WH_ID, pagedata.Count));

                                var skuTcQrlist = new List<sku_tc_qr>();
                                // The QR rows come from the second connection, opened once per
                                // page and disposed right after one bulk lookup by serial number.
                                using (var childContainer2 = Tools.UnityTool.GetCreateChildContainer(dbconnQr2))
                                {
                                    var _crudRepositoryBase2 = childContainer2.Resolve<CrudRepositoryBase>();
                                    var serialNos = pagedata.Select(s => s.SERIAL_NO).Distinct().ToList();
                                    skuTcQrlist = _crudRepositoryBase2.GetQueryableByQuery<sku_tc_qr>(x => serialNos.Contains(x.QR_NUMBER), false).ToList();
                                }

                                foreach (var ssdh in pagedata)
                                {
                                    var dic = new Dictionary<string, object>();
                                  
                                    // A failure for one serial is logged and skips only that
                                    // serial, so its history row stays unmarked.
                                    try
                                    {
                                        // When no QR row matches, skuTcQr is null and roll,
                                        // roll_date, line and work_order stay null.
                                        var skuTcQr = skuTcQrlist.Where(x => x.QR_NUMBER == ssdh.SERIAL_NO).FirstOrDefault();
                                        dic["qr"] = ssdh.SERIAL_NO;
                                        dic["roll"] = skuTcQr?.ROLL;
                                        // The time of day is dropped: every date field is
                                        // formatted with a literal midnight time.
                                        dic["roll_date"] = skuTcQr?.PRODUCTIONCOLLECT_DATE?.ToString("yyyy-MM-dd 00:00:00");
                                        dic["qty"] = 1;
                                        dic["qr_type"] = "B";
                                        dic["qr_status"] = "S";
                                        dic["line"] = skuTcQr?.LINE;
                                        dic["work_order"] = skuTcQr?.PRODUCTION_NUMBER;
                                        dic["produce_date"] = ssdh.PRODUCE_DATE?.ToString("yyyy-MM-dd 00:00:00");
                                        dic["sku_id"] = ssdh.SKU_ID;
                                        // Uses the SKU master name for the exact owner/SKU pair
                                        // and falls back to the name stored on the history row.
                                        var sku = skudatas.Where(s => s.OWNER_ID == ssdh.OWNER_ID && s.SKU_ID == ssdh.SKU_ID);
                                        if (sku.Any())
                                        { dic["sku_name"] = sku.FirstOrDefault().SKU_NAME; }
                                        else { dic["sku_name"] = ssdh.SKU_NAME; }

                                        // Chooses the work date by fallback: the QR WORK_TIME,
                                        // then LOT_ATTR05, then the history CREATED_DATE. A text
                                        // that does not parse gives an empty work_time.
                                        string RK_Date = "";
                                        if (skuTcQr != null)
                                        {
                                            RK_Date = skuTcQr.WORK_TIME;
                                        }
                                        if (string.IsNullOrEmpty(RK_Date))
                                        { RK_Date = ssdh.LOT_ATTR05; }
                                        if (string.IsNullOrEmpty(RK_Date))
                                        { RK_Date = ssdh.CREATED_DATE.ToString(); }
                                        dic["work_time"] = DateTime.TryParse(RK_Date, out time) ? time.ToString("yyyy-MM-dd 00:00:00") : "";
                                        // An explicit database null, not a C# null, is stored for
                                        // rework_time.
                                        dic["rework_time"] = DBNull.Value;
                                        dic["external_lot"] = ssdh?.EXTERNAL_LOT;
                                        dic["sscc"] = ssdh?.LOT_ATTR13;
                                        dic["case_id"] = ssdh?.CASE_ID;
                                        dic["tid"] = ssdh?.LOT_ATTR03;
                                        // Gives "N" only when SSHD_UDF8 is "N" in any case: null
                                        // gives "Y", "n" gives "N", and "X" gives "Y".
                                        dic["fullcase"] = string.IsNullOrEmpty(ssdh?.SSHD_UDF8) || "N" != ssdh?.SSHD_UDF8.ToUpper() ? "Y" : "N";
                                        var shippingOrderId = ssdh?.SHIPPING_ORDER_ID;
                                        var orderMessage = orderDatas.Where(a => a.SHIPPING_ORDER_ID == shippingOrderId).FirstOrDefault();
                                        // Without its order the serial is skipped before it is
                                        // added or marked, so its history row and QR row stay
                                        // unconverted.
                                        if (orderMessage == null)
                                        {
                                            LogEx.LogInfo("仓库id:【" + wareHouse.WH_ID + "】,SHIPPING_ORDER_ID:" + shippingOrderId + " 订单不存在.");
                                            continue;
                                        }
                                      
                                        dic["extern_order_id"] = orderMessage?.EXTERNAL_ORDER_ID;
                                        var itemdetaillist = orderdetails.Where(x => x.SHIPPING_ORDER_ID == shippingOrderId && x.OWNER_ID == ssdh.OWNER_ID && x.SKU_ID == ssdh.SKU_ID).ToList();
                                        // Sums SHIPPED_QTY over every line of this order with the
                                        // same owner and SKU: lines of 3 and 2 give 5, and no
                                        // match gives 0.
                                        dic["shipped_qry"] = itemdetaillist?.Sum(s => s.SHIPPED_QTY);
                                        // A null or default(DateTime) requested date is sent as an
                                        // empty string rather than a formatted minimum date.
                                        if (orderMessage?.REQUEST_SHIP_DATE == null || orderMessage?.REQUEST_SHIP_DATE == new DateTime())
                                        { dic["requested_ship_date"] = ""; }
                                        else
                                        { dic["requested_ship_date"] = orderMessage?.REQUEST_SHIP_DATE?.ToString("yyyy-MM-dd 00:00:00"); }
                                        dic["actual_ship_date"] = orderMessage?.ACTUAL_SHIP_DATE?.ToString("yyyy-MM-dd 00:00:00");
                                        dic["wh_id"] = orderMessage?.WH_ID;
                                        dic["consignee_id"] = orderMessage?.shipping_trade_partner.CUSTOMER_ID;
                                        // consignee_id and customer_id both carry the same
                                        // CUSTOMER_ID.
                                        dic["customer_id"] = orderMessage?.shipping_trade_partner.CUSTOMER_ID;
                                        dic["c_company"] = orderMessage?.shipping_trade_partner.CUSTOMER_NAME;
                                        dic["c_address"] = orderMessage?.shipping_trade_partner.CUSTOMER_ADDRESS;
                                        dic["c_phone1"] = orderMessage?.shipping_trade_partner.CUSTOMER_PHONE;
                                        dic["c_contact1"] = orderMessage?.shipping_trade_partner.CUSTOMER_CONTACT;
                                        dic["contact_info"] = orderMessage?.shipping_udf.SO_UDF3;
                                        dic["shipping_order"] = shippingOrderId;
                                        // shipping_date falls back to today's date when there is
                                        // no actual ship date, while actual_ship_date itself stays
                                        // null.
                                        if (orderMessage?.ACTUAL_SHIP_DATE == null || orderMessage?.ACTUAL_SHIP_DATE == new DateTime())
                                        { dic["shipping_date"] = DateTime.Now.ToString("yyyy-MM-dd 00:00:00"); }
                                        else
                                        { dic["shipping_date"] = orderMessage?.ACTUAL_SHIP_DATE?.ToString("yyyy-MM-dd 00:00:00"); }
                                        // The remark key is added only for customers flagged "Y";
                                        // otherwise the key is absent from the dictionary, not set
                                        // to null.
                                        if (customers.ContainsKey(orderMessage.SHIPPING_ORDER_ID) && customers[orderMessage.SHIPPING_ORDER_ID] == "Y")
                                        {
                                            dic["remark"] = orderMessage?.shipping_udf.SO_REMARK;
                                        }

                                        datassSucc.Add(dic);
                                        // Matched QR rows are flagged and collected so that
                                        // ExtSyncQrList can update them together with the written
                                        // rows.
                                        if (skuTcQr != null)
                                        {
                                            skuTcQr.FLAG = "Y";
                                            skuTcQr.STATE = "S";
                                            datasusse.Add(skuTcQr);
                                        }
                                        //历史数据已转换,SSHD_UDF10 = Y
                                        ssdh.SSHD_UDF10 = "Y";
                                        // The converted flag is registered through the warehouse
                                        // repository, the one whose container also provides the
                                        // unit of work passed to ExtSyncQrList.
                                        _crudRepositoryBase.Update(ssdh);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogEx.LogInfo(string.Format("仓库id:【{0}】,Exception3: {1} ,StackTrace: {2},InnerException: {3}", wareHouse.WH_ID, ex.Message, ex.StackTrace, ex.InnerException));
                                    }
                                }

                                if (datassSucc.Count > 0)
                                {
                                    SyncQR.Add("S", datassSucc);
                                }
                                // This test also checks datassSucc, so SyncQRList gets an "S"
                                // entry whenever any row was built, even an empty list when no QR
                                // rows matched.
                                if (datassSucc.Count > 0)
                                {
                                    SyncQRList.Add("S", datasusse);
                                }

                                // Skips only this page. If one page yields no rows, for example
                                // because every order lookup failed, the remaining pages and
                                // orders are still processed.
                                if (SyncQR.Count == 0) { LogEx.LogInfo("仓库id【" + wareHouse.WH_ID + "】没有需要同步的数据"); continue; }

                                // Called once per non-empty page, so a large order produces
                                // several sync calls.
                                ExtSyncQrList(token, SyncQRList, SyncQR, dbconnQr2, _unitOfWork, url);
                            }
                            else
                            {
                                LogEx.LogInfo("仓库id:【" + wareHouse.WH_ID + "】暂无shipping_serial_detail_history数据");
                            }
                        }

                    }
                    catch (Exception Exception)
                    {
                        LogEx.LogInfo(string.Format(("订单Exception:{0};Exception:{1}{2}{3} ......"), OrderID, Exception.Message, Exception.InnerException, Exception.StackTrace));
                    }
                }


                
            }
            // Returns the list created at the start.
            return result;
        }

        /// <summary>
        /// 出库单明细: the lines of the given shipping orders, as query DTOs
        /// </summary>
        private List<SCM.WMS7.DTO.Query.ShippingOrderDetailQueryDTO> GetShippingorderdetailDtos(CrudRepositoryBase crud, List<string> orderIds)
        {
            // An empty orderIds list matches no lines, so the mapped list is empty too.
            var details = crud.GetByQuery<shipping_order_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true);
            // Converts the entity list to query DTOs through the shared WmsAutoMapper
            // configuration.
            return WmsAutoMapper.Mapper.Map<List<shipping_order_detail>, List<SCM.WMS7.DTO.Query.ShippingOrderDetailQueryDTO>>(details);
        }
    }
}
