using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.Common;
using SCM.Contract.Configration.IService.Proxy;
using SCM.Contract.RoleManage.IService.Proxy;
using SCM.RoleManage.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Jobs;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
#if CANNOT_COMPILE // nothing calls it; BatchPassOrDenyJob.Execute (a remote batch audit of transport-planning orders) is not in this tree
        public void ExecuteBatchPassOrDenyJob(string TTID, string AuthUrl, string JTWLUrl)
        {
            BatchPassOrDenyJob.Execute(TTID, AuthUrl, JTWLUrl);
        }
#endif

        public void ExecuteSyncInvSerial(string TTID)
        {
            List<WHConfigQueryDTO> whs = SearchWHConfigList(TTID);
            LogEx.LogInfo(string.Format("租户{0}共有{1}个仓库", TTID, whs.Count));
            foreach (WHConfigQueryDTO warehouse in whs)
            {
                LogEx.LogInfo("开始同步仓库" + warehouse.WH_GID + "的信息");
                // Each warehouse gets its own child container, so the repository and unit of work
                // resolved here point at that warehouse's database.
                using (var child = UnityTool.GetCreateChildContainer(warehouse))
                {
                    var crudrepositoryBase = child.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
                    var db = child.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
                    // Only serials whose SERIAL_UDF3 is not "Y" are picked, oldest first, at most
                    // 3000 per warehouse per run. Setting the flag below removes them from the
                    // next query.
                    var invSerials = crudrepositoryBase.GetQueryableByQuery<inv_serial>(a => a.SERIAL_UDF3 != "Y", false).OrderBy(a => a.CREATED_DATE).Take(3000).ToList();
                    LogEx.LogInfo($"正在处理{invSerials.Count}个库存序列号");
                    if (invSerials.Count == 0)
                    {
                        // 没数据要同步，继续下一个仓库
                        continue;
                    }

                    // The remote receipt update runs before the local flag is written. If it
                    // throws, nothing is flagged and the same serials are picked again next run.
                    // If the local commit fails after it succeeds, they are sent again.
                    BaseInfoServiceProxy.GetInstance().UpdateSerialNumberReceipt(TTID, invSerials.Select(x => x.SERIAL_NO).ToArray(), "3");

                    foreach (var item in invSerials)
                    {
                        item.SERIAL_UDF3 = "Y";
                        crudrepositoryBase.Update(item);
                    }
                    // One commit per warehouse, so all flags for this batch are saved together.
                    db.Commit();
                }
            }
        }

        /// <summary>
        /// Returns only active warehouses of the tenant. A null or empty whsStrList adds no WH_ID
        /// filter, so every active warehouse of the tenant is returned.
        /// </summary>
        private static List<WHConfigQueryDTO> SearchWHConfigList(string ttId, List<string> whsStrList = null)
        {
            // 搜索条件
            var items = new List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>()
                    {
                        new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                        {
                            Field = "IS_ACTIVE",
                            Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                            Value = "Y"
                        },
                        new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                        {
                            Field = "TTID",
                            Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                            Value = ttId
                        },
                    };

            if (whsStrList != null && whsStrList.Count > 0)
            {
                // 仓库id
                items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                {
                    Field = "WH_ID",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                    Value = whsStrList.ToArray()
                });
            }

            var q = UserInfoServiceProxy.GetInstance().GetWHConfigData(BuildSearchParameters(items.ToArray()));
            return q;
        }

        /// <summary>
        /// Always asks for page 1 with a page size of 9999, so callers get a single page of at most
        /// 9999 rows.
        /// </summary>
        private static SearchParameters BuildSearchParameters(params Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem[] items)
        {
            var searchModel = new SearchParameters();

            searchModel.PageInfo = new PageInfo()
            {
                PageSize = 9999,
                CurrentPage = 1
            };
            searchModel.QueryModel = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel()
            {
                Items = items.ToList()
            };
            return searchModel;
        }

        /// <summary>
        /// Looks up the shipping_udf row by id and sets SO_UDF15 to "Y". An unknown id changes
        /// nothing and logs nothing.
        /// </summary>
        public void ChangeShippingUdf15FiledValueIsY(WHConfigQueryDTO whModel, string id)
        {
            using (var child = UnityTool.GetCreateChildContainer(whModel))
            {
                var crudrepositoryBase = child.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
                var db = child.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();

                var shippingUdf = crudrepositoryBase.GetByID<shipping_udf>(id);
                if (shippingUdf != null)
                {
                    shippingUdf.SO_UDF15 = "Y";
                    crudrepositoryBase.Update(shippingUdf);
                    db.Commit();
                    LogEx.LogInfo($"仓库{whModel.WH_GID}-{whModel.WH_NAME}下订单{id}同步标识执行成功。开始执行下一单");
                }

            }
        }

        /// <summary>
        /// Sets SO_UDF18 to "Y" on every shipping_udf whose SHIPPING_ORDER_ID is in ids, with one
        /// commit. A null or empty list touches no database.
        /// </summary>
        public void UpdateSyncID(List<string> ids, WHConfigQueryDTO wHConfig)
        {
            try
            {
                if (ids != null && ids.Count > 0)
                {
                    using (var unityContainer = UnityTool.GetCreateChildContainer(wHConfig))
                    {
                        var crudrepositoryBase = unityContainer.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
                        var db = unityContainer.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
                        var udfs = crudrepositoryBase.GetByQuery<shipping_udf>(s => ids.Contains(s.SHIPPING_ORDER_ID));
                        foreach (var udf in udfs)
                        {
                            udf.SO_UDF18 = "Y";
                            crudrepositoryBase.Update(udf);
                        }

                        db.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is carried over; the stack trace and inner exception of the
                // original error are dropped.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 生产数据 W 已贴 / V 作废 / RT 退货
        /// </summary>
        /// <param name="ownerIds">查询条件货主</param>
        private void SyncPoQrData(string token, WHConfigQueryDTO wareHouse, WHConfigQueryDTO dbconnQr, int maxCount, string ownerIds, string url)
        {
            //生产数据 W 已贴 / V 作废 / RT 退货
            LogEx.LogInfo("处理生产数据 W 已贴 / V 作废 / RT 退货");
            var reqModel = wareHouse;
            var skutcQrs = GetSkutcQrList(dbconnQr, ownerIds);
            // Page count comes from the full list and maxCount. For example, 2500 rows with
            // maxCount 1000 give pages of 1000, 1000 and 500.
            int totalPage = GetPages(skutcQrs, maxCount);
            LogEx.LogInfo($"总共:{skutcQrs.Count} 序列号数据,分{maxCount}条每页共{totalPage}页循环处理");
            for (var page = 1; page <= totalPage; page++)
            {
                // Skip and Take over the in-memory list. Page 3 with maxCount 1000 covers rows
                // 2000 to 2999.
                var pageData = skutcQrs.Skip((page - 1) * maxCount).Take(maxCount).ToList();
                var skutcQrsDic = new Dictionary<string, List<sku_tc_qr>>();
                // The container is rebuilt for every page, so each page has its own unit of work
                // and commit inside ExtSyncQrList.
                using (var uw = UnityTool.GetCreateChildContainer(ref reqModel))
                {
                    var crudrepositoryBase = uw.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
                    var db = uw.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
                    LogEx.LogInfo($"参数货主代码:【{ownerIds}】");
                    var qrsDic = new Dictionary<string, List<Dictionary<string, object>>>();
                    // Rows are sent grouped by STATE. The group key is also the key in qrsDic and
                    // skutcQrsDic, so each state appears at most once per page.
                    var qrNumberState = pageData.GroupBy(s => s.STATE);
                    // This value is only a scratch target for the TryParse calls below and is
                    // overwritten each time. Its starting value is never sent.
                    var maxDate = Convert.ToDateTime("2000-09-09 09:09:09");
                    var receiptDBAll = new List<receipt>();
                    var VTWSerialNos = pageData.Select(s => s.QR_NUMBER).Distinct().ToList();
                    // One query loads the receipt serial details for every distinct QR number on
                    // the page, so the loop below does not query once per row.
                    var serianos = crudrepositoryBase.GetByQueryAsync<receipt_serial_detail>(a => VTWSerialNos.Contains(a.SERIAL_NO)).Result;
                    foreach (var group in qrNumberState)
                    {
                        try
                        {
                            var tempDbSkutcQrs = new List<sku_tc_qr>();
                            if (@group.Key == "RT")
                            {
                                // Receipts are loaded once per page, and only for the RT group.
                                // Other states never read receiptDBAll.
                                var receiptIds = @group.Select(s => s.RECEIPT_BILL).Distinct().ToList();
                                receiptDBAll = crudrepositoryBase.GetQueryableByQuery<receipt>(a => receiptIds.Contains(a.RECEIPT_ID)).ToList();
                            }
                            var orderBy = @group.OrderBy(d => d.UPDATE_TIME).ToList();
                            var qrs = new List<Dictionary<string, object>>();
                            foreach (var item in orderBy)
                            {
                                try
                                {
                                    var qr = new Dictionary<string, object>();
                                    qr["qr"] = item.QR_NUMBER;
                                    qr["roll"] = item.ROLL;
                                    qr["roll_date"] = item.PRODUCTIONCOLLECT_DATE?.ToString("yyyy-MM-dd 00:00:00");
                                    qr["qty"] = 1;
                                    qr["qr_type"] = "B";

                                    qr["qr_status"] = item.STATE;
                                    var receiptskudDB = serianos.FirstOrDefault(a => a.SERIAL_NO == item.QR_NUMBER);
                                    // Any state other than V needs a matching receipt serial.
                                    // Without one, the row is logged and skipped, and its FLAG
                                    // stays unchanged.
                                    if (receiptskudDB == null && item.STATE != "V")
                                    {
                                        LogEx.LogInfo("仓库id:【" + wareHouse.WH_ID + "】,QR_NUMBER:" + item.QR_NUMBER + " 的入库序列号不存在");
                                        continue;
                                    }

                                    if (item.STATE == "W")
                                    {
                                        qr["line"] = item.LINE;
                                        qr["work_order"] = item.PRODUCTION_NUMBER;
                                        qr["sku_id"] = item.SKU_ID;
                                        qr["sku_name"] = item.SKU_NAME;
                                        qr["produce_date"] = receiptskudDB?.PRODUCE_DATE?.ToString("yyyy-MM-dd 00:00:00");
                                        // An unparsable or empty WORK_TIME is sent as an empty
                                        // string rather than failing the row.
                                        qr["work_time"] = (DateTime.TryParse(item.WORK_TIME, out maxDate) ? maxDate.ToString("yyyy-MM-dd 00:00:00") : "");
                                        qr["rework_time"] = (DateTime.TryParse(item.REWORK_TIME, out maxDate) ? maxDate.ToString("yyyy-MM-dd 00:00:00") : "");
                                        qr["external_lot"] = receiptskudDB?.EXTERNAL_LOT;
                                        qr["tid"] = receiptskudDB?.LOT_ATTR03;
                                        qr["case_id"] = receiptskudDB?.CASE_ID;
                                    }

                                    qr["sscc"] = receiptskudDB?.LOT_ATTR13;
                                    if (item.STATE == "RT")
                                    {
                                        receipt receiptdb = new receipt();
                                        // An RT row needs a RECEIPT_BILL that matches a loaded
                                        // receipt. Otherwise it is logged and skipped.
                                        if (!string.IsNullOrEmpty(item.RECEIPT_BILL))
                                        {
                                            receiptdb = receiptDBAll.Where(a => a.RECEIPT_ID == item.RECEIPT_BILL).FirstOrDefault();
                                            if (receiptdb == null)
                                            {
                                                LogEx.LogInfo("仓库id:【" + wareHouse.WH_ID + "】,QR_NUMBER:" + item.QR_NUMBER + " 的入库单:" + item.RECEIPT_BILL + "不存在");
                                                continue;
                                            }
                                        }
                                        else
                                        {
                                            LogEx.LogInfo("仓库id:【" + wareHouse.WH_ID + "】,QR_NUMBER:" + item.QR_NUMBER + " 的入库单号为空");
                                            continue;
                                        }
                                        qr["sku_id"] = item.SKU_ID;
                                        qr["sku_name"] = item.SKU_NAME;
                                        qr["shipping_order"] = receiptdb?.RECEIPT_ID;
                                        // Dates are sent with the time cut to midnight. For
                                        // example, 2021-03-05 14:20 becomes "2021-03-05 00:00:00".
                                        qr["shipping_date"] = (DateTime.TryParse(receiptdb?.RECEIPT_DATE.ToString(), out maxDate) ? maxDate.ToString("yyyy-MM-dd 00:00:00") : "");
                                        qr["exterd_order_id"] = receiptdb?.EXTERNAL_RECEIPT_ID;
                                        qr["shipped_qry"] = receiptdb?.TOTAL_RECEIVED_QTY;
                                        qr["requested_ship_date"] = (DateTime.TryParse(receiptdb?.EXPECTED_ARRIVAL_DATE.ToString(), out maxDate) ? maxDate.ToString("yyyy-MM-dd 00:00:00") : "");
                                        qr["actual_ship_date"] = (DateTime.TryParse(receiptdb?.RECEIPT_DATE.ToString(), out maxDate) ? maxDate.ToString("yyyy-MM-dd 00:00:00") : "");
                                        qr["wh_id"] = receiptdb?.WH_ID;
                                    }

                                    // V and VS both carry void_time. VS also carries the shipping
                                    // order, and V carries void_order.
                                    if (item.STATE == "V" || item.STATE == "VS")
                                    {
                                        qr["void_time"] = (item.STATE == "V" || item.STATE == "VS") ? item.BADSING_DATA?.ToString("yyyy-MM-dd 00:00:00") : "";
                                        if (item.STATE == "VS")
                                        {
                                            var shippingOrderId = item.SHIPPING_ORDER_ID;
                                            qr["shipping_order"] = shippingOrderId;
                                            //判断出库单
                                            var shippingDb = crudrepositoryBase.GetQueryableByQuery<shipping_order>(a => a.SHIPPING_ORDER_ID == shippingOrderId).FirstOrDefault();
                                            if (shippingDb == null)
                                            {
                                                LogEx.LogInfo("仓库id:【" + wareHouse.WH_ID + "】QR_NUMBER:" + item.QR_NUMBER + " 根据条码的订单号查，订单号" + shippingOrderId + "的出库单不存在");
                                                continue;
                                            }

                                            // A missing or default ship date is replaced with
                                            // today's date at midnight.
                                            if (shippingDb?.ACTUAL_SHIP_DATE == null || shippingDb?.ACTUAL_SHIP_DATE == default(DateTime))
                                            {
                                                qr["shipping_date"] = DateTime.Now.ToString("yyyy-MM-dd 00:00:00");
                                            }
                                            else
                                            {
                                                qr["shipping_date"] = shippingDb?.ACTUAL_SHIP_DATE?.ToString("yyyy-MM-dd 00:00:00");
                                            }
                                        }
                                        else
                                        {
                                            // void_order is the void date as yyyyMMdd. For
                                            // example, 2021-03-05 becomes "20210305". A null or
                                            // MinValue date is sent as null.
                                            qr["void_order"] = (item.BADSING_DATA == null || item.BADSING_DATA == DateTime.MinValue) ? null : item.BADSING_DATA?.ToString("yyyyMMdd");
                                        }
                                    }

                                    qrs.Add(qr);
                                    // FLAG is set only on rows that made it into qrs. Skipped or
                                    // failed rows keep their old FLAG.
                                    item.FLAG = "Y";
                                    tempDbSkutcQrs.Add(item);
                                }
                                catch (Exception exception)
                                {
                                    // A failure on one row is logged, and the rest of the group
                                    // continues.
                                    LogEx.LogInfo($"仓库id:【{wareHouse.WH_ID}】,Exception1: {exception.Message} ,StackTrace: {exception.StackTrace},InnerException: {exception.InnerException}");
                                }
                            }

                            // Empty groups are left out of both dictionaries, so ExtSyncQrList
                            // only receives states that have rows to send.
                            if (qrs.Count > 0)
                            {
                                qrsDic.Add(@group.Key, qrs);
                            }

                            if (tempDbSkutcQrs.Count > 0)
                            {
                                skutcQrsDic.Add(@group.Key, tempDbSkutcQrs);
                            }
                        }
                        catch (Exception exception)
                        {
                            // A failure in one state group is logged, and the other groups on the
                            // page still run.
                            LogEx.LogInfo($"仓库id:【{wareHouse.WH_ID}】,Exception2: {exception.Message} ,StackTrace: {exception.StackTrace},InnerException: {exception.InnerException}");
                        }
                    }

                    if (qrsDic.Count == 0)
                    {
                        LogEx.LogInfo("仓库id【" + wareHouse.WH_ID + "】没有需要同步的数据");
                        continue;
                    }

                    ExtSyncQrList(token, skutcQrsDic, qrsDic, dbconnQr, db, url);
                }
            }
        }

        /// <summary>
        /// The WMS id of an order already imported from OMS, null when none was: orderType names the order
        /// ("INV_TRANSFER": the inv_transfer whose OMS_TRANSFER_ID is omsOrderId).
        /// </summary>
        public string GetWmsOrderIDByOmsOrderID(string orderType, string omsOrderId, WHConfigQueryDTO wh)
        {
            if (string.IsNullOrEmpty(omsOrderId))
            {
                return null;
            }
            var repo = UnityTool.GetUnityContainer(ref wh).Resolve<global::Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            switch (orderType)
            {
                case "INV_TRANSFER":
                    return repo.GetByQuery<inv_transfer>(n => n.OMS_TRANSFER_ID == omsOrderId).Select(n => n.TRANSFER_ID).FirstOrDefault();
                default:
                    throw new NotSupportedException("GetWmsOrderIDByOmsOrderID: " + orderType);
            }
        }
    }
}
