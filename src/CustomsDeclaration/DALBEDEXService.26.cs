/*
 * Provides three DALBEDEX service operations that read and write warehouse entities through _repo
 * and _unitofWork. Outbound order updates map ERP order lines to non-cancelled shipping orders.
 * Under a per-order lock they overwrite or clear waybill, driver, trailer, transport mode and
 * carrier data, committing each order separately. Freezing and unfreezing keep a status flag and a
 * pipe-separated SKU list in user-defined fields of receipts and shipping orders, with one commit
 * for the whole batch. Direct shipping orders are grouped by customer and waybill, and the groups
 * are paged in memory.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using FunctionStatusProxyService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        /// <summary>
        /// Returns an empty string when every item was applied; otherwise returns the rejection
        /// messages joined by commas. Orders committed before an exception stay committed, because
        /// each shipping order is committed on its own.
        /// </summary>
        public string UpdateOutboundOrder(List<SCM.WMS7.DTO.Api.DALBEDEX.OrderList> orderList)
        {
            // listStr gets one message per rejected item, and retStr holds only the latest one, so
            // retStr stays empty unless something was rejected.
            List<string> listStr = new List<string>();
            string retStr = string.Empty;
            // The warehouse config is read once, before the loop; its DOMAIN_NAME is prefixed to
            // every waybill number set below.
            RoleManage.DTO.WHConfigQueryDTO room = Common.CommonMethod.GetWh(_unity);
            try
            {
                orderList = orderList.Distinct().ToList();
                foreach (var item in orderList)
                {
                    if (string.IsNullOrEmpty(item.ErpId) || string.IsNullOrEmpty(item.ExternalLineId))
                    {
                        retStr = "ERP订单ID或者ERP订单行号不能为空";
                        listStr.Add(retStr);
                        continue;
                    }
                    // A non-numeric line number adds an error message and the line is skipped.
                    if (!decimal.TryParse(item.ExternalLineId, out decimal erpLin))
                    {
                        retStr = $"ERP订单行号【{item.ExternalLineId}】格式不正确";
                        listStr.Add(retStr);
                        continue;
                    }
                    var pickData = _repo.GetByQuery<v_shipping_detail_list>(s => s.EXTERNAL_ORDER_ID == item.ErpId && s.EXTERNAL_LINE_ID == erpLin
                    && s.ORDER_STATUS_SC != OrderOptionStep.Cancelled).ToList();
                    if (!pickData.Any())
                    {
                        retStr = $"根据【订单ID：{item.ErpId}->erp订单行号：{item.ExternalLineId}】未查到对应的出库订单";
                        listStr.Add(retStr);
                        continue;
                    }

                    // Several detail rows can belong to one shipping order, so IDs are made
                    // distinct and each order is locked and updated once per item.
                    foreach (var m in pickData.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList())
                    {
                        using QuantumLockManagerProxy lockManage = QuantumLockManagerProxy.GetQuantumLockManager("UdfUpdate", m);
                        // The lock is named "UdfUpdate", keyed by the shipping order ID and scoped
                        // to the current warehouse.
                        lockManage.SetWhId(CommonMethod.GetWhGid(_unity));
                        // The lock is taken before the three reads so the load, modify and commit
                        // all happen while it is held. The using declaration disposes it at the
                        // end of each iteration.
                        lockManage.Lock();
                        // All three entities are fetched by the same shipping order ID as their
                        // key.
                        var order = _repo.GetByID<shipping_order>(m);//订单
                        var so = _repo.GetByID<shipping_transport>(m);//运输信息
                        var so2 = _repo.GetByID<shipping_trade_partner>(m);//承运商
                        // A delete request blanks every transport and carrier field, whatever
                        // values the item carries.
                        if (item.IsDel)
                        {
                            order.WAYBILL_NO = string.Empty;
                            so.DRIVER_NAME = string.Empty;
                            so.TRAILER_NUMBER = string.Empty;
                            so.TRANSPORT_MODE_ID = string.Empty;
                            so2.CARRIER_ID = string.Empty;
                            so2.CARRIER_NAME = string.Empty;
                        }
                        else
                        {
                            // Only non-empty incoming values overwrite, so a partial item leaves
                            // the other stored fields unchanged.
                            if (!string.IsNullOrEmpty(item.WaybillNo))
                            {
                                order.WAYBILL_NO = room.DOMAIN_NAME + item.WaybillNo;
                            }
                            if (!string.IsNullOrEmpty(item.Driver))
                            {
                                so.DRIVER_NAME = item.Driver;
                            }

                            if (!string.IsNullOrEmpty(item.Equipment))
                            {
                                so.TRAILER_NUMBER = item.Equipment;
                            }
                            if (!string.IsNullOrEmpty(item.TransportModelId))
                            {
                                so.TRANSPORT_MODE_ID = item.TransportModelId;
                            }
                            if (!string.IsNullOrEmpty(item.CarrierId))
                            {
                                so2.CARRIER_ID = item.CarrierId;
                            }
                            if (!string.IsNullOrEmpty(item.CarrierName))
                            {
                                so2.CARRIER_NAME = item.CarrierName;
                            }
                        }
                        _repo.Update(order);
                        _repo.Update(so);
                        _repo.Update(so2);
                        // Committing inside the loop persists each order while its lock is still
                        // held.
                        _unitofWork.Commit(true);
                    }
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
            // With no rejections, retStr is still the empty string from initialisation.
            if (listStr.Any())
                return string.Join(",", listStr);
            else
                return retStr;
        }

        /// <summary>
        /// 货品冻结
        /// </summary>
        /// <returns></returns>
        public string InvHoldOrder(List<ShippingPickDetailQueryDTO> orderList, List<VPalletizedDetailListQueryDTO> receiptIDs, string opration)
        {
            // retStr is never assigned, so a successful call always returns an empty string.
            string retStr = "";
            try
            {
                // Receipts and shipping orders are handled independently, and each list may be
                // empty without affecting the other.
                var receiptID = receiptIDs.Select(d => d.RECEIPT_ID).Distinct();
                var orderID = orderList.Select(d => d.SHIPPING_ORDER_ID).Distinct();
                var receipt = _repo.GetByQuery<receipt_udf>(p => receiptID.Contains(p.RECEIPT_ID));
                var order = _repo.GetByQuery<shipping_udf>(p => orderID.Contains(p.SHIPPING_ORDER_ID)).ToList();
                var msg = "订单货品存在冻结信息，请谨慎收货，冻结货品为:";
                var msg1 = "订单货品存在冻结信息，请谨慎发货，冻结货品为:";

                // Any operation other than "HOLD", compared case-insensitively, releases the
                // freeze.
                if (opration.ToUpper() == "HOLD")
                {
                    receipt.ForEach(d =>
                    {
                        // The match compares each listed SKU whole, so a SKU that is a substring
                        // of one already listed, e.g. "A1" inside "A12", is still added.
                        var detail = receiptIDs.FindAll(rd => rd.RECEIPT_ID == d.RECEIPT_ID)?.Select(rd => rd.SKU_ID).Distinct().ToList();
                        //找出存在的SKU，准备替换掉
                        detail.RemoveAll(s => d.R_UDF20 != null && d.R_UDF20.Split(':', '|').Contains(s));

                        // The hold flag is set even when every requested SKU was already listed.
                        d.R_UDF19 = "全局冻结";
                        //订单存在冻结
                        d.R_UDF20 += (string.IsNullOrEmpty(d.R_UDF20) ? msg : "|") + string.Join("|", detail); ;
                        _repo.Update(d);
                    });
                    order.ForEach(d =>
                    {
                        var detail = orderList.FindAll(rd => rd.SHIPPING_ORDER_ID == d.SHIPPING_ORDER_ID)?.Select(rd => rd.SKU_ID).Distinct().ToList();
                        //找出存在的SKU，准备替换掉
                        detail.RemoveAll(s => d.SO_UDF26 != null && d.SO_UDF26.Split(':', '|').Contains(s));

                        // Shipping orders mirror the receipt logic, using SO_UDF25 as the flag and
                        // SO_UDF26 as the SKU list with the shipping message.
                        d.SO_UDF25 = "全局冻结";
                        //订单存在冻结
                        d.SO_UDF26 += (string.IsNullOrEmpty(d.SO_UDF26) ? msg1 : "|") + string.Join("|", detail); ;
                        _repo.Update(d);
                    });
                }
                else
                {
                    // Release rebuilds the list from the stored text minus the SKUs passed in,
                    // instead of editing the stored string in place.
                    receipt.ForEach(d =>
                    {
                        var details = receiptIDs.FindAll(rd => rd.RECEIPT_ID == d.RECEIPT_ID)?.Select(rd => rd.SKU_ID).Distinct();
                        List<string> diffSKU = new List<string>();
                        if (!string.IsNullOrEmpty(d.R_UDF20) && d.R_UDF20.Contains(':'))
                        {
                            // Only the text after the first ':' is taken as the SKU list. If no
                            // ':' is present, diffSKU stays empty and the freeze is cleared.
                            var skuList = d.R_UDF20.Split(':')[1];
                            if (skuList != "")
                            {
                                if (skuList.Contains("|"))
                                {
                                    diffSKU.AddRange(skuList.Split('|'));
                                }
                                else
                                {
                                    diffSKU.Add(skuList);
                                }
                                // Empty entries are dropped here, such as those left by a hold
                                // that appended only "|".
                                diffSKU.RemoveAll(s => string.IsNullOrEmpty(s));
                                // Example: stored msg + "A|B|C", releasing B, leaves A and C, so
                                // the field becomes msg + "A|C".
                                diffSKU.RemoveAll(s => details.Contains(s));
                            }
                        }
                        // When no frozen SKUs remain, both the flag and the list are cleared.
                        if (diffSKU.Count == 0)
                        {
                            d.R_UDF19 = "";
                            d.R_UDF20 = "";
                        }
                        else
                        {
                            d.R_UDF20 = msg + string.Join("|", diffSKU);
                        }
                        _repo.Update(d);
                    });
                    order.ForEach(d =>
                    {
                        var details = orderList.FindAll(rd => rd.SHIPPING_ORDER_ID == d.SHIPPING_ORDER_ID)?.Select(rd => rd.SKU_ID).Distinct();
                        List<string> diffSKU = new List<string>();
                        if (!string.IsNullOrEmpty(d.SO_UDF26) && d.SO_UDF26.Contains(':'))
                        {
                            var skuList = d.SO_UDF26.Split(':')[1];
                            if (skuList != "")
                            {
                                if (skuList.Contains("|"))
                                {
                                    diffSKU.AddRange(skuList.Split('|'));
                                }
                                else
                                {
                                    diffSKU.Add(skuList);
                                }
                                diffSKU.RemoveAll(s => string.IsNullOrEmpty(s));
                                diffSKU.RemoveAll(s => details.Contains(s));
                            }
                        }
                        if (diffSKU.Count == 0)
                        {
                            d.SO_UDF25 = "";
                            d.SO_UDF26 = "";
                        }
                        else
                        {
                            d.SO_UDF26 = msg1 + string.Join("|", diffSKU);
                        }
                        _repo.Update(d);
                    });
                }
                // A single commit covers every receipt and order update, so the batch is saved
                // together.
                _unitofWork.Commit(true);
                return retStr;
            }
            catch (Exception ex)
            {
                try
                {
                    // Reset discards pending changes before rethrowing. A failure inside Reset is
                    // only logged, so the original exception still propagates.
                    _unitofWork.Reset();
                }
                catch (System.Exception innerEx)
                {
                    LogEx.LogDebug(innerEx.Message);
                }
                throw ex;
            }
        }

        /// <summary>
        /// 获取直发出库单
        /// </summary>
        /// <returns></returns>
        public object GetDirectShippingOrder(SearchParameters queryparameters)
        {
            // The caller's page settings are saved because paging applies to the groups, not to
            // the raw rows.
            int pageSize = queryparameters.PageInfo.PageSize;
            int currentIndex = queryparameters.PageInfo.CurrentPage;
            // This mutates the caller's queryparameters: after the call, it holds a page size of
            // 99999 and page 1.
            queryparameters.PageInfo.PageSize = 99999;
            queryparameters.PageInfo.CurrentPage = 1;
            // Rows are grouped by a key built from customer and waybill, and the first row
            // supplies the header fields. For a page size of 20 and page 3, groups 41–60 are
            // returned.
            var data = _repo.GetByPage<v_shipping_list>(queryparameters).ToList().GroupBy(p => CommonMethod.GenerateUniqueKey(p.CUSTOMER_ID, p.WAYBILL_NO)).Select(p => new
            {
                p.First().CUSTOMER_ID,
                p.First().CUSTOMER_NAME,
                p.First().SO_UDF10,
                p.First().TRAILER_NUMBER,
                p.First().WAYBILL_NO,
                SHIPPING_ORDER_IDs = p.Select(a => a.SHIPPING_ORDER_ID).Distinct()
            }).ToList().Skip((currentIndex - 1) * pageSize).Take(pageSize).ToList();
            // The result is a list of anonymous objects, each carrying the distinct shipping order
            // IDs of its group.
            return data;
        }
    }
}
