/*
 * Finds shipped serial-number history rows not yet marked as sent, matches them to QR records,
 * builds one key/value payload per serial from SKU, order, order-detail and customer data, pushes
 * the payloads in batches, then flags both the QR rows and the history rows. PushDatas drives the
 * run by calling BuildPushDatas, which calls GetShipSerialHistory, then LoadCheckPushData, then
 * BuildNowPushData. The fields execDays, orderTypes and nowPushDatas are shared between these
 * steps. SetShippingOrderParam should run before PushDatas; otherwise execDays stays 0 and the
 * search window starts at the current time.
 */
using Quantum.Base.ExtConvert;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.Log;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Customization.LF;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.LF.SyncLFQrDatas
{
    public class SQRPushService : SyncLFQRPushService
    {
        /// <summary>
        /// QR records matched in the current run. LoadCheckPushData replaces this list, and
        /// BuildNowPushData reads it to look up roll, line, work order and work time for each
        /// serial.
        /// </summary>
        private List<sku_tc_qr> nowPushDatas;
        /// <summary>
        /// Order type codes that the serial history query excludes. When null or empty, no order
        /// type is excluded.
        /// </summary>
        private List<string> orderTypes;
        /// <summary>
        /// Holds a negative day count that is added to the current time to get the earliest
        /// UPDATED_DATE considered.
        /// </summary>
        private double execDays;

        /// <summary>
        /// Parses execDays as an integer and negates it. For example, "7" becomes -7, so the window
        /// covers the last 7 days. Null, empty or non-numeric text such as "abc" leaves the default
        /// of -15.
        /// </summary>
        public void SetShippingOrderParam(List<string> orderTypes, string execDays)
        {
            this.orderTypes = orderTypes;
            double execDays2 = -15;
            if (!String.IsNullOrEmpty(execDays))
            {
                int execDays3 = 15;
                if (Int32.TryParse(execDays, out execDays3))
                {
                    execDays2 = execDays3 * -1;
                }
            }
            this.execDays = execDays2;
        }

        /// <summary>
        /// Each batch runs inside its own try block. If one batch fails, the error is logged and
        /// the remaining batches are still sent. Flags for a batch are updated only after
        /// SendDataAsync returns without throwing.
        /// </summary>
        public override void PushDatas()
        {
            List<SyncLFQRPushDataClass> request = BuildPushDatas();
            if (request == null || request.Any() == false)
            {
                "仓库id【{0}】，【{1}】,没有需要推送的数据".LogInfo(_dataWh.WH_ID, nowType);
                return;
            }
            "推送数据:【{0}】".LogInfo(nowType);
            //开始推送数据
            foreach (var stepRequest in GroupByPushSize(request))
            {
                try
                {
                    "开始推送数据:【{0}】,{1}".LogInfo(nowType, String.Join(",", stepRequest?.Select(s => s.KEY_ID)?.ToArray()));
                    // The request body is an object holding the token and a qrDatas array that
                    // contains one dictionary per serial.
                    string json = Newtonsoft.Json.JsonConvert.SerializeObject(new { token = token, qrDatas = stepRequest.Select(s => s.DATAS).ToList() });
                    SendDataAsync(json);
                    "开始推送数据:【{0}】,{1}成功".LogInfo(nowType, String.Join(",", stepRequest?.Select(s => s.KEY_ID)?.ToArray()));
                    //推送完成，修改推送标记
                    UpdateQrPushFlag(stepRequest?.Select(s => s.KEY_ID)?.ToList(), GetState());
                    "更新QR数据推送标记:【{0}】成功".LogInfo(nowType);

                    //更新同步序列号标记
                    UpdateShipSerialHistory(stepRequest.Select(s => s.ORTER_ID)?.ToList());
                    "更新出库序列号标记:【{0}】完成".LogInfo(nowType);
                }
                catch (Exception ex)
                {
                    ex.LogError();
                }
            }
            "推送数据:【{0}】完成".LogInfo(nowType);
        }

        /// <summary>
        /// Sets nowType before any logging uses it. Returns null when no serial has a QR record,
        /// and PushDatas treats that as nothing to push.
        /// </summary>
        public override List<SyncLFQRPushDataClass> BuildPushDatas()
        {
            nowType = "S";
            //获取序列号
            List<shipping_serial_detail_history> serialDatas = GetShipSerialHistory();
            LoadCheckPushData(serialDatas?.Select(s => s.SERIAL_NO)?.ToList());
            if (nowPushDatas == null || nowPushDatas.Any() == false)
            {
                return null;
            }
            List<string> ownerIds = serialDatas?.Select(s => s.OWNER_ID)?.Distinct()?.ToList();
            List<string> skuIds = serialDatas?.Select(s => s.SKU_ID)?.Distinct()?.ToList();
            List<string> orderIds = serialDatas?.Select(s => s.SHIPPING_ORDER_ID)?.Distinct()?.ToList();

            // Once at least one QR record matches, every serial row is built. Serials without a QR
            // record get null roll, line, work order and KEY_ID.
            return BuildNowPushData(serialDatas, GetSkus(ownerIds, skuIds), GetShippingOrder(orderIds), GetShippingOrderDetails(orderIds));
        }

        /// <summary>
        /// Queries QR records in slices of 1000 serial numbers. For example, 2500 serials give
        /// slices of 1000, 1000 and 500, so three queries run, and the loop stops after the 500
        /// slice.
        /// </summary>
        private void LoadCheckPushData(List<string> serialNos)
        {
            this.nowPushDatas = new List<sku_tc_qr>();
            SearchParameters param = new SearchParameters();

            int toIndex = 0;
            int pageSize = 1000;
            while (true)
            {
                var pieSerialNos = serialNos?.Skip(pageSize * toIndex)?.Take(pageSize)?.ToList();
                // The same param object is reused, so the conditions are cleared to keep exactly
                // one InArray condition per query.
                param.QueryModel.Items.Clear();
                param.QueryModel.Items.Add(new ConditionItem { Field = nameof(sku_tc_qr.QR_NUMBER), Method = QueryMethod.InArray, Value = pieSerialNos.ToArray() });
                if (pieSerialNos.Count == 0)
                {
                    break;
                }

                var nowDatas = GetQRDatas(param);
                if (nowDatas != null)
                {
                    this.nowPushDatas.AddRange(nowDatas);
                }
                // A serial slice shorter than the page size ends the loop; an empty slice ends it
                // before any query is made.
                if (pieSerialNos.Count < pageSize)
                {
                    break;
                }
                toIndex++;
            }

            $"获取到{nowType},数据:{this.nowPushDatas.Count}".LogInfo();
        }

        private List<SyncLFQRPushDataClass> BuildNowPushData(List<shipping_serial_detail_history> serialDatas, List<sku> skuList, List<v_shipping_list> orderList, List<shipping_order_detail> orderDetailList)
        {
            List<customer> customerDatas = GetCustomerDatas(orderList?.Select(s => s.CUSTOMER_ID)?.Distinct().ToList());

            // Maps each order ID to its customer's CUSTOMER_UDF19. ToDictionary throws if
            // orderList contains the same SHIPPING_ORDER_ID twice.
            var customerUdf19Dict = orderList?.ToDictionary(k => k.SHIPPING_ORDER_ID, v => customerDatas?.FirstOrDefault(f => f.CUSTOMER_ID == v.CUSTOMER_ID)?.CUSTOMER_UDF19);

            List<SyncLFQRPushDataClass> datas = new List<SyncLFQRPushDataClass>();
            DateTime dateTimeBase = DateTime.MinValue;
            foreach (var ssdh in serialDatas)
            {
                // Finds the QR record by linear search on the serial number. The result is null
                // when no record matched.
                var nowQr = nowPushDatas.Where(x => x.QR_NUMBER == ssdh.SERIAL_NO).FirstOrDefault();
                Dictionary<string, object> data = new Dictionary<string, object>();
                data["qr"] = ssdh.SERIAL_NO;
                data["roll"] = nowQr?.ROLL;
                data["roll_date"] = nowQr?.PRODUCTIONCOLLECT_DATE?.ToString("yyyy-MM-dd 00:00:00");
                data["qty"] = 1;
                data["qr_type"] = "B";
                data["qr_status"] = "S";
                data["line"] = nowQr?.LINE;
                data["work_order"] = nowQr?.PRODUCTION_NUMBER;//工单号
                data["produce_date"] = ssdh.PRODUCE_DATE?.ToString("yyyy-MM-dd 00:00:00");
                data["sku_id"] = ssdh.SKU_ID;
                // Prefers the SKU master name for the exact owner and SKU pair, falling back to
                // the name stored on the history row.
                var skuDatasT = skuList.Where(s => s.OWNER_ID == ssdh.OWNER_ID && s.SKU_ID == ssdh.SKU_ID);
                if (skuDatasT.Any())
                {
                    data["sku_name"] = skuDatasT.FirstOrDefault().SKU_NAME;
                }
                else
                {
                    data["sku_name"] = ssdh.SKU_NAME;
                }

                // work_time tries the QR WORK_TIME first, then LOT_ATTR05, then CREATED_DATE. Only
                // empty values fall through. If WORK_TIME is null and LOT_ATTR05 is "abc", then
                // "abc" is chosen, fails to parse, and "" is sent; CREATED_DATE is never reached.
                string nowDateStr = "";
                if (nowQr != null)
                {
                    nowDateStr = nowQr.WORK_TIME;
                }
                if (string.IsNullOrEmpty(nowDateStr))
                {
                    nowDateStr = ssdh.LOT_ATTR05;
                }
                nowDateStr = string.IsNullOrEmpty(nowDateStr) == false ? nowDateStr : ssdh.CREATED_DATE.ToString();
                data["work_time"] = DateTime.TryParse(nowDateStr, out dateTimeBase) ? dateTimeBase.ToString("yyyy-MM-dd 00:00:00") : "";
                data["rework_time"] = DBNull.Value;
                data["external_lot"] = ssdh?.EXTERNAL_LOT;
                data["sscc"] = ssdh?.LOT_ATTR13;
                data["case_id"] = ssdh?.CASE_ID;
                data["tid"] = ssdh?.LOT_ATTR03;
                // Sends "N" only when SSHD_UDF8 is "N" in any letter case. Null, empty or any
                // other value sends "Y".
                data["fullcase"] = (string.IsNullOrEmpty(ssdh?.SSHD_UDF8) == false && "N" == ssdh?.SSHD_UDF8.ToUpper()) ? "N" : "Y";
                string shippingOrderId = ssdh?.SHIPPING_ORDER_ID;

                var orderInfoT = orderList.Where(a => a.SHIPPING_ORDER_ID == shippingOrderId).FirstOrDefault();
                if (orderInfoT == null)
                {
                    "仓库id:【{0}】,SHIPPING_ORDER_ID:{1} 订单不存在.".LogInfo(_dataWh.WH_ID, shippingOrderId);
                    // A serial whose order is missing is skipped. It gets no payload, so its
                    // history row is not flagged and it is selected again on the next run.
                    continue;
                }

                data["extern_order_id"] = orderInfoT?.EXTERNAL_ORDER_ID;
                List<shipping_order_detail> nowOrderDetail = orderDetailList.Where(x => x.SHIPPING_ORDER_ID == shippingOrderId && x.OWNER_ID == ssdh.OWNER_ID && x.SKU_ID == ssdh.SKU_ID).ToList();
                // Sums SHIPPED_QTY across all detail lines for the same order, owner and SKU. The
                // key name "shipped_qry" is sent as written.
                data["shipped_qry"] = nowOrderDetail?.Sum(s => s.SHIPPED_QTY);//实际交的数量
                // A null or DateTime.MinValue request date is sent as an empty string.
                if (orderInfoT?.REQUEST_SHIP_DATE != null && orderInfoT?.REQUEST_SHIP_DATE != DateTime.MinValue)
                {
                    data["requested_ship_date"] = orderInfoT?.REQUEST_SHIP_DATE.Value.ToString("yyyy-MM-dd 00:00:00");//指定发货日期
                }
                else
                {
                    data["requested_ship_date"] = "";
                }
                data["actual_ship_date"] = orderInfoT?.ACTUAL_SHIP_DATE?.ToString("yyyy-MM-dd 00:00:00");
                data["wh_id"] = _dataWh.WH_GID;
                data["consignee_id"] = orderInfoT?.CUSTOMER_ID;
                data["customer_id"] = orderInfoT?.CUSTOMER_ID;
                data["c_company"] = orderInfoT?.CUSTOMER_NAME;
                data["c_address"] = orderInfoT?.CUSTOMER_ADDRESS;
                data["c_phone1"] = orderInfoT?.CUSTOMER_PHONE;
                data["c_contact1"] = orderInfoT?.CUSTOMER_CONTACT;
                data["contact_info"] = orderInfoT?.SO_UDF3;
                data["shipping_order"] = shippingOrderId;
                // When there is no actual ship date, or it is MinValue, today's date at midnight
                // is sent instead.
                if (orderInfoT.ACTUAL_SHIP_DATE == null || orderInfoT.ACTUAL_SHIP_DATE == DateTime.MinValue)
                {
                    data["shipping_date"] = DateTime.Now.ToString("yyyy-MM-dd 00:00:00");
                }
                else
                {
                    data["shipping_date"] = orderInfoT?.ACTUAL_SHIP_DATE?.ToString("yyyy-MM-dd 00:00:00");
                }
                // The "remark" key is added only when the customer's UDF19 is "Y"; otherwise the
                // key is absent from the payload.
                if (customerUdf19Dict.ContainsKey(orderInfoT.SHIPPING_ORDER_ID) && customerUdf19Dict[orderInfoT.SHIPPING_ORDER_ID] == "Y")
                {
                    data["remark"] = orderInfoT?.SO_REMARK;
                }

                datas.Add(new SyncLFQRPushDataClass()
                {
                    KEY_ID = nowQr?.QR_NUMBER,
                    DATAS = data,
                    ORTER_ID = ssdh.SERIAL_GUID
                });
            }
            return datas;
        }

        /// <summary>
        /// Sets SSHD_UDF10='Y' in chunks of 1000 GUIDs, all inside one ReadCommitted transaction.
        /// On any failure it logs the error, resets the unit of work and rolls back, so no chunk
        /// persists. The exception is not rethrown.
        /// </summary>
        public void UpdateShipSerialHistory(List<string> shipSerialsGuids)
        {
            if (shipSerialsGuids == null || shipSerialsGuids.Any() == false)
            {
                return;
            }

            int nowIndex = 0;
            int pageSize = 1000;
            using (var childScoped = _dataWh.GetCreateChildContainer())
            {
                CrudRepositoryBase crudRepositoryBase = childScoped.Resolve<CrudRepositoryBase>();
                var uow = childScoped.Resolve<UnitOfWork<scmwmsContext>>();
                //开启事物
                using (var trans = uow.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // The GUIDs are escaped and joined with "','" inside the quotes. For
                        // example, GUIDs a and b produce IN ('a','b').
                        string sql = "UPDATE SHIPPING_SERIAL_DETAIL_HISTORY SET SSHD_UDF10='Y' WHERE SERIAL_GUID IN ('{0}')";
                        while (true)
                        {
                            var nowSerials = shipSerialsGuids?.Skip(nowIndex * pageSize)?.Take(pageSize)?.ToList();
                            if (nowSerials == null || nowSerials.Any() == false)
                            {
                                break;
                            }
                            crudRepositoryBase.ExecuteSqlCommand(string.Format(sql, String.Join("','", nowSerials.Select(EscapeSqlValue))));
                            nowIndex++;
                        }
                        uow.Commit(true);
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        ex.LogError();
                        uow.Reset();
                        trans.Rollback();
                    }
                }
            }
        }

        /// <summary>
        /// 出库
        /// </summary>
        private List<shipping_serial_detail_history> GetShipSerialHistory()
        {
            List<shipping_serial_detail_history> datas = new List<shipping_serial_detail_history>();
            // With the default execDays of -15, only rows updated within the last 15 days qualify.
            DateTime nowQueryTime = DateTime.Now.AddDays(execDays);

            "Get SSDH_ORDER_ID : 开始...".LogInfo();
            using (var childScoped = _dataWh.GetCreateChildContainer())
            {
                var crudRepository = childScoped.Resolve<CrudRepositoryBase>();
                // Step one is raw SQL that returns the distinct order IDs having status-30,
                // unflagged serials updated inside the window. It can be narrowed by owner and by
                // excluded order types.
                string countSql = @"SELECT DISTINCT a.SHIPPING_ORDER_ID FROM shipping_serial_detail_history as a JOIN shipping_order as b on a.SHIPPING_ORDER_ID = b.SHIPPING_ORDER_ID
                    WHERE a.UPDATED_DATE > '" + nowQueryTime.ToString("yyyy-MM-dd HH:mm:ss") + $"' AND a.{nameof(shipping_serial_detail_history.SHIPPING_SERIAL_STATUS)} = 30 AND (a.SSHD_UDF10 IS NULL OR a.SSHD_UDF10 =  '' OR a.SSHD_UDF10 != 'Y')";

                if (_ownerIds != null && _ownerIds.Any())
                {
                    countSql = string.Format("{0} AND b.OWNER_ID IN ('{1}')", countSql, string.Join("','", _ownerIds.Select(EscapeSqlValue).ToArray()));
                }
                if (orderTypes != null && orderTypes.Any())
                {
                    countSql = string.Format("{0} AND b.ORDER_TYPE_SC NOT IN ('{1}')", countSql, string.Join("','", orderTypes.Select(EscapeSqlValue).ToArray()));
                }
                // Only SHIPPING_ORDER_ID is read from the mapped rows. The call blocks on .Result.
                List<string> orderIds = crudRepository.SqlQueryAsync<shipping_serial_detail_history>(countSql).Result.Select(s => s.SHIPPING_ORDER_ID).ToList();
                var param = new SearchParameters();
                param.PageInfo.PageSize = 1000;
                param.PageInfo.CurrentPage = 1;
                // Sorting by SERIAL_GUID keeps the page boundaries stable between requests.
                param.PageInfo.SortField = "SERIAL_GUID ASC";
                // Step two loads every shipped, unflagged serial in those orders. The date window
                // is not applied again, so older serials of a matching order are included too.
                param.QueryModel.Items.Add(new ConditionItem { Field = nameof(shipping_serial_detail_history.SHIPPING_ORDER_ID), Method = QueryMethod.InArray, Value = orderIds.ToArray() });
                param.QueryModel.Items.Add(new ConditionItem { Field = nameof(shipping_serial_detail_history.SHIPPING_SERIAL_STATUS), Method = QueryMethod.Equal, Value = ShippingOrderSerialStatus.Shipped });
                // These three SSHD_UDF10 conditions share one OrGroup name, covering empty,
                // missing and not-"Y" values.
                param.QueryModel.Items.Add(new ConditionItem { Field = nameof(shipping_serial_detail_history.SSHD_UDF10), Method = QueryMethod.Equal, Value = string.Empty, OrGroup = nameof(shipping_serial_detail_history.SSHD_UDF10) });
                param.QueryModel.Items.Add(new ConditionItem { Field = nameof(shipping_serial_detail_history.SSHD_UDF10), Method = QueryMethod.Equal, OrGroup = nameof(shipping_serial_detail_history.SSHD_UDF10) });
                param.QueryModel.Items.Add(new ConditionItem { Field = nameof(shipping_serial_detail_history.SSHD_UDF10), Method = QueryMethod.NotEqual, Value = "Y", OrGroup = nameof(shipping_serial_detail_history.SSHD_UDF10) });
                while (true)
                {
                    IQueryable<shipping_serial_detail_history> nowDatas = crudRepository.GetByPageAsync<shipping_serial_detail_history>(param).Result;
                    if (nowDatas == null)
                    {
                        break;
                    }
                    else if (nowDatas.Any() == false)
                    {
                        break;
                    }
                    datas.AddRange(nowDatas);

                    // A page shorter than 1000 ends the loop. A run of exactly 1000 rows costs one
                    // extra request, which returns empty.
                    if (nowDatas.Count() < 1000)
                    {
                        break;
                    }
                    param.PageInfo.CurrentPage++;
                }
            }
            $"GetSerialHistory总共:{datas.Count()} 序列号数据。".LogInfo();
            "Get SSDH_ORDER_ID: 结束...".LogInfo();
            return datas;
        }

        /// <summary>
        /// Doubles backslashes first, then single quotes, so O'B\x becomes O''B\\x. A null value
        /// stays null.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Matches the nowType set in BuildPushDatas. It is used as the QR push flag value.
        /// </summary>
        public override string GetState()
        {
            return "S";
        }

        /// <summary>
        /// Returns an empty list when there are no SKU IDs. Owner and SKU are filtered
        /// independently, so the query can return pairs that never occur together; BuildNowPushData
        /// then filters on the exact pair.
        /// </summary>
        public List<sku> GetSkus(List<string> ownerIds, List<string> skuIds)
        {
            if (skuIds == null || skuIds.Any() == false)
            {
                return new List<sku>();
            }

            using (var childScoped = _dataWh.GetCreateChildContainer())
            {
                var crudRepository = childScoped.Resolve<CrudRepositoryBase>();
                return crudRepository.GetByQueryAsync<sku>(q => ownerIds.Contains(q.OWNER_ID) && skuIds.Contains(q.SKU_ID)).Result;
            }
        }

        /// <summary>
        /// Returns null rather than an empty list when there are no IDs. BuildNowPushData reads the
        /// result through null-conditional access.
        /// </summary>
        private List<customer> GetCustomerDatas(List<string> customerIds)
        {
            if (customerIds == null || customerIds.Any() == false)
            {
                return null;
            }
            using (var childScoped = _dataWh.GetCreateChildContainer())
            {
                var crudRepository = childScoped.Resolve<CrudRepositoryBase>();
                return crudRepository.GetByQueryAsync<customer>(q => customerIds.Contains(q.CUSTOMER_ID)).Result;
            }
        }

        /// <summary>
        /// Returns null when there are no order IDs.
        /// </summary>
        private List<v_shipping_list> GetShippingOrder(List<string> orderIds)
        {
            if (orderIds == null || orderIds.Any() == false)
            {
                return null;
            }
            SearchParameters param = new SearchParameters();
            param.QueryModel.Items.Add(new ConditionItem { Field = nameof(shipping_order.SHIPPING_ORDER_ID), Method = QueryMethod.InArray, Value = orderIds.ToArray() });
            var orders = GetShippingDatas(param);
            return orders;
        }

        /// <summary>
        /// Pages through order details 1000 at a time, sorted by order ID and then LINE_ID, until
        /// it gets a short or empty page. Unlike the other loaders, it has no guard for null or
        /// empty orderIds.
        /// </summary>
        private List<shipping_order_detail> GetShippingOrderDetails(List<string> orderIds)
        {
            List<shipping_order_detail> datas = new List<shipping_order_detail>();
            SearchParameters param = new SearchParameters();
            param.QueryModel.Items.Add(new ConditionItem { Field = nameof(shipping_order.SHIPPING_ORDER_ID), Method = QueryMethod.InArray, Value = orderIds.ToArray() });
            using (var childScoped = _dataWh.GetCreateChildContainer())
            {
                CrudRepositoryBase baseDataService = childScoped.Resolve<CrudRepositoryBase>();
                param.PageInfo.PageSize = 1000;
                param.PageInfo.CurrentPage = 1;
                param.PageInfo.SortField = nameof(shipping_order.SHIPPING_ORDER_ID) + " ASC," + nameof(shipping_order_detail.LINE_ID) + " ASC";
                while (true)
                {
                    var data = baseDataService.GetByPageAsync<shipping_order_detail>(param).Result;
                    if (data == null || data.Any() == false)
                    {
                        break;
                    }
                    datas.AddRange(data);
                    if (data.Count() < 1000)
                    {
                        break;
                    }
                    param.PageInfo.CurrentPage++;
                }
                return datas;
            }
        }
    }
}
