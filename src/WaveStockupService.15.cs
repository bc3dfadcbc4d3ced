/*
 * Narrows stock-up and wave detail lists using two cached system settings and the set of SKUs that
 * have rows in sku_replenishment. It also turns staged stock-up lines of given waves into new
 * shipping containers. The two filters read the settings on each call and query sku_replenishment
 * for the SKUs involved. DistributeStockup works wave by wave: it loads the wave's orders and
 * stock-up lines, inserts one shipping_container per matching container ID, marks those lines
 * released and commits after each container. GetPackQty is a small cached lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Input;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.SecurityCatalog;
using Quantum.Framework.WebApp;
using Microsoft.AspNetCore.Http.Features;
using SCM.Contract.Configration;
using SCM.WMS7.DTO.Compare;
using Newtonsoft.Json;
using SCM.Contract.Cloud;
using SCM.WMS7.DTO.Cache;

namespace SCM.WMS7.Service
{
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {

        /// <summary>
        /// Returns the cached PACK_QTY for the pack under type "3", or 1 when no detail exists or
        /// the quantity is zero or negative, so the result is always positive.
        /// </summary>
        decimal GetPackQty(string packId)
        {
            var packDetail = CacheMethod.GetPackDetail(packId, "3", _unity);
            return (packDetail != null && packDetail.PACK_QTY > 0) ? packDetail.PACK_QTY.Value : 1;
        }


        /// <summary>
        /// 设定过滤
        /// </summary>
        /// <param name="picktype">拣货类型</param>
        public List<ShippingStockupDetailQueryDTO> FilteBySysetting(List<ShippingStockupDetailQueryDTO> stockupDetails, string picktype)
        {
            // A null or empty picktype returns the list unchanged, and both settings are read
            // before the count check, even for an empty list.
            if (!String.IsNullOrEmpty(picktype))
            {
                //拣货配置中的参数判断
                //按整箱拣货排除替代料未启用的订单

                var CPickrep = CacheMethod.GetSetting("SYS-10063", null,_unity);
                var WpickSettng = CacheMethod.GetSetting("SYS-10064", null, _unity);

                if (stockupDetails.Count > 0)
                {
                    // Distinct SKUs of the input drive a single sku_replenishment query, whose
                    // rows mark the SKUs that are configured there.
                    var supskuids = stockupDetails.Select(s => s.SKU_ID).Distinct().ToList();

                    //明细SKU_ID是否存在于sku_replenishment
                    //取出来的是配置过替代料的SKU
                    var repskulist = _repo.GetByQuery<sku_replenishment>(s => supskuids.Contains(s.SKU_ID), true);

                    // picktype is compared case-insensitively; any value other than CPick or WPick
                    // falls through to the unchanged return.
                    if (picktype.Equals("CPick", StringComparison.OrdinalIgnoreCase))//按整箱拣货
                    {
                        // When SYS-10063 is Y, CPick keeps only lines whose SKU has a
                        // replenishment row; otherwise the list passes through.
                        if (CPickrep != null && CPickrep.VALUE == "Y" )
                        {
                            if (repskulist != null && repskulist.Count > 0) {
                                var repSku = repskulist.Select(s => s.SKU_ID).Distinct().ToList();
                                // Example: lines for SKUs A, B and C where only B is configured
                                // return just the B lines; if no SKU is configured, the else
                                // branch drops the whole batch.
                                return stockupDetails.Where(q => repSku.Contains(q.SKU_ID)).ToList();
                            }
                            else
                            {
                                //表示没有配置了替代料
                                return new List<ShippingStockupDetailQueryDTO>();
                            }
                        }
                    }
                    else if(picktype.Equals("WPick", StringComparison.OrdinalIgnoreCase))//按明细拣货
                    {
                        // When SYS-10064 is Y, WPick does the opposite and keeps only lines whose
                        // SKU has no replenishment row.
                        if (WpickSettng != null && WpickSettng.VALUE == "Y")
                        {
                            var notskurep = new List<string>();
                    
                            if (repskulist != null && repskulist.Count > 0)
                            {
                                var reps = repskulist.Select(s => s.SKU_ID).Distinct().ToList();
                                // Example: SKUs A, B and C with B configured leave A and C.
                                notskurep = supskuids.Except(reps).ToList(); //查询出来没有在repskulist里面的sku
                            }
                            else
                            {
                                notskurep.AddRange(supskuids);
                            }
                            
                            // If every SKU is configured, notskurep is empty and control falls
                            // through to return the full list rather than an empty one, unlike the
                            // CPick branch.
                            if (notskurep != null && notskurep.Count > 0)
                            {
                                return stockupDetails.Where(q => notskurep.Contains(q.SKU_ID)).ToList();
                            }
                        }
                    }
                   
                }
            }
            return stockupDetails;
        }

        /// <summary>
        /// 设定过滤
        /// </summary>
        /// <param name="wavedetailList"></param>
        /// <returns></returns>
        public List<wave_detail> FilteWaveBySyseting(List<wave_detail> wavedetailList)
        {
            // Filters by order rather than by line: a wave detail is kept when its shipping order
            // has at least one detail line whose SKU lacks a replenishment row, and only SYS-10064
            // is consulted.
            if (wavedetailList.Count > 0)
            {
                var WpickSettng = CacheMethod.GetSetting("SYS-10064", null, _unity);
                var shippingorderIds = wavedetailList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                if (WpickSettng != null && WpickSettng.VALUE == "Y" && shippingorderIds != null && shippingorderIds.Count > 0)
                {
                    //订单明细
                    var shippingOrderDetailList = _repo.GetByQuery<shipping_order_detail>(s => shippingorderIds.Contains(s.SHIPPING_ORDER_ID), true).ToList();
                    // When the orders have no detail lines, the wave list is returned unchanged.
                    if (shippingOrderDetailList != null && shippingOrderDetailList.Count > 0)
                    {
                        var notrepsku = new List<string>();
                        var odskuids = shippingOrderDetailList.Select(s => s.SKU_ID).Distinct().ToList();
                        //订单对应的sku

                        var repskulist = _repo.GetByQuery<sku_replenishment>(s => odskuids.Contains(s.SKU_ID), true);//配置
                        if (repskulist != null && repskulist.Count > 0)
                        {
                            var reps = repskulist.Select(s => s.SKU_ID).Distinct().ToList();//取出有配置的sku
                            if(reps!=null)
                                notrepsku = odskuids.Except(reps).ToList();//取出没有配置的sku
                        }
                        else
                        {
                            // With no replenishment rows at all, every order SKU counts as
                            // unconfigured, so every order that has detail lines is kept.
                            notrepsku.AddRange(odskuids);
                        }

                        //没有替代料的对应的过滤出来的订单SKU
                        var _notrepskuOrderDList = shippingOrderDetailList.Where(q => notrepsku.Contains(q.SKU_ID)).Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                        // Example: order O1 with SKUs A (configured) and B (not) is kept, while
                        // order O2 with only A is dropped along with all its wave details. If
                        // every SKU is configured, the result is empty.
                        return wavedetailList.Where(s => _notrepskuOrderDList.Contains(s.SHIPPING_ORDER_ID)).ToList();
                    }
                }

            }
            return wavedetailList;
        }

        /// <summary>
        /// 正夺回来，按波次生成托盘号
        /// </summary>
        /// <param name="containerIds">托盘号</param>
        /// <returns></returns>
        public List<SyncResult> DistributeStockup(List<string> Waveids, List<string> containerIds)
        {
            // Results are collected per wave. An exception ends the loop and adds one failure
            // entry naming all wave IDs, while waves already finished keep their success entries.
            var result = new List<SyncResult>();
            try
            {
                foreach (var waveid in Waveids)
                {
                    // Stock-up lines are matched by the wave's shipping orders and by a target LPN
                    // among the given container IDs. A wave with no such lines is skipped and gets
                    // no result entry.
                    var waves = _repo.GetByQuery<wave_detail>(s => s.WAVE_ID == waveid, true);
                    var orderids = waves.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    var lpns = _repo.GetByQuery<shipping_stockup_detail>(s => orderids.Contains(s.SHIPPING_ORDER_ID) && containerIds.Contains(s.TO_LPN_ID), true);
                    if (lpns == null || lpns.Count < 1)
                    {
                        continue;
                    }

                    //找出收货库位收敛区
                    var samplepickloc = _repo.GetByQuery<wave_stockup_lpn_sampled_dtl>(n => n.WAVE_ID == waveid && containerIds.Contains(n.LPN_ID) && !String.IsNullOrEmpty(n.LOC_CONVERGE), true, true);

                    // Every container ID is checked for every wave that has matching lines. An ID
                    // that already exists as a shipping_container throws even if it has no lines
                    // in this wave, so a container created for one wave makes a later wave with
                    // matching lines throw.
                    foreach (var conid in containerIds)
                    {
                        if (_repo.GetByID<shipping_container>(conid) != null)
                        {
                            throw new BusinessException(
                                string.Format(C.R("Outbound_000533"), waveid, conid)
                            );
                        }

                        var availableShippingStockupDetails = lpns.Where(s => s.TO_LPN_ID == conid).ToList();

                        if (availableShippingStockupDetails.Count > 0)
                        {
                            // Only the first line's order supplies the trade partner and the
                            // convergence lookup, so lines from several orders on one container
                            // take that order's warehouse and customer.
                            var orderid = availableShippingStockupDetails.First().SHIPPING_ORDER_ID;
                            var trade = _repo.Get<shipping_trade_partner>(s => s.SHIPPING_ORDER_ID == orderid);
                            // Passes the sampled rows that have a convergence location, together
                            // with this container, order and customer, to GetLocConvergeId.
                            var locConverge = GetLocConvergeId(samplepickloc,conid, orderid, trade.CUSTOMER_ID);
                            
                            var toShippingContainer = new shipping_container()
                            {
                                WH_ID = trade.WH_ID,
                                SHIPPING_CONTAINER_ID = conid,
                                CUSTOMER_ID = trade.CUSTOMER_ID,
                                CUSTOMER_NAME = trade.CUSTOMER_NAME,
                                CONTAINER_CREATION_MODE = "10",//按波次类型
                                STATUS = 10,
                                LOC_CONVERGE = locConverge,
                                SCONTAINER_UDF10 = "N"
                            };
                            // Insert follows AutoFillModelData, and SetContainerStatus runs on the
                            // inserted entity.
                            AutoFillModelData(toShippingContainer);
                            _repo.Insert(toShippingContainer);
                            SetContainerStatus(toShippingContainer);
                          
                            foreach (var s in availableShippingStockupDetails)
                            {
                                // Each line loaded into the new container has its release status
                                // set to 20.
                                s.RELEASE_STATUS = "20";
                                _repo.Update(s);
                            }
                            // Because the commit sits inside the container loop, an exception on a
                            // later container leaves earlier containers and their released lines
                            // saved.
                            _unitofWork.Commit();
                        }
                    }

                    // Success is recorded per wave only after all its containers are handled, with
                    // empty warehouse and line IDs.
                    result.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = waveid,
                        DATA_LINE_ID = "",
                        IS_OK = "Y",
                        ERROR_MSG = ""

                    });
                }

            }
            catch (Exception ex)
            {

                // ERROR_MSG joins the localized message and the exception text with a colon.
                result.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = String.Join(",", Waveids),
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("Outbound_000512") +":"+ex.Message
                });
            }
            return result;

        }

    }
}
