/*
 * Works out, for one stock-up request, which open shipping orders, waves, customers and zones are
 * waiting for allocation, and checks that they form a single valid wave. Init copies the request's
 * area, trailer, waybill and second external order id into fields and clears every cached list.
 * The public list properties then query the repository lazily and keep each result until the next
 * Init. ShippingOrderIds is the root: WaveIds and CustomerIds are derived from it, and the Check
 * methods read these properties, so Init must run before any property or check.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration.Solviria;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    public class WaitAllocateWaveProcessor
    {
        CrudRepositoryBase repo;

        /// <summary>
        /// Request filters set by Init; trailerNumber and externalOrderId2 are read only inside
        /// GetWaitAllocateShippingOrderIds.
        /// </summary>
        string areaId;
        string trailerNumber;
        string waybillNo;
        string externalOrderId2;
        /// <summary>
        /// Lazily filled caches: null means not yet computed, and an empty list means computed with
        /// no match.
        /// </summary>
        List<string> customerIds;
        List<string> shippingOrderIds;
        List<string> waveIds;
        List<string> zoneIds;

        public WaitAllocateWaveProcessor(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public List<string> ShippingOrderIds
        {
            get
            {
                if (shippingOrderIds == null)
                {
                    shippingOrderIds = GetWaitAllocateShippingOrderIds();
                }

                return shippingOrderIds;
            }
        }

        public List<string> CustomerIds
        {
            get
            {
                if (customerIds == null)
                {
                    customerIds = GetCustomerIds();
                }

                return customerIds;
            }
        }

        /// <summary>
        /// Waves of the already filtered orders; CheckWaveUnique requires exactly one.
        /// </summary>
        public List<string> WaveIds
        {
            get
            {
                if (waveIds == null)
                {
                    waveIds = GetWaitAllocateWaveIds(ShippingOrderIds);
                }

                return waveIds;
            }
        }

        /// <summary>
        /// Null when WaveIds is empty.
        /// </summary>
        public string WaitAllocateWaveId
        {
            get
            {
                return WaveIds.FirstOrDefault();
            }
        }

        public string AreaId
        {
            get
            {
                return areaId;
            }
        }

        public string WaybillNo
        {
            get
            {
                return waybillNo;
            }
        }

        /// <summary>
        /// Zones of the current area, using areaId as it stands when this property is first read
        /// after Init.
        /// </summary>
        public List<string> ZoneIds
        {
            get
            {
                if (zoneIds == null)
                {
                    zoneIds = repo.GetQueryableByQuery<v_area_detail_distinct>(n => n.AREA_ID == areaId, false).Select(n => n.ZONE_ID).ToList();
                }

                return zoneIds;
            }
        }

        public void Init(WaveStockupDTO waveStockupDTO)
        {
            areaId = waveStockupDTO.AreaId;
            trailerNumber = waveStockupDTO.TrailerNumber;
            waybillNo = waveStockupDTO.WaybillNo;
            externalOrderId2 = waveStockupDTO.EeternalOrderId2;

            // Clearing the caches keeps a reused processor from returning lists built for the
            // previous request.
            Reset();
        }

        void Reset()
        {
            customerIds = null;
            shippingOrderIds = null;
            waveIds = null;
            zoneIds = null;
        }

        /// <summary>
        /// Narrows the orders in three passes: open preallocation rows of the area, then open
        /// orders already in a wave that match the optional waybill and external id, then orders
        /// whose wave carries the requested trailer number.
        /// </summary>
        List<string> GetWaitAllocateShippingOrderIds()
        {
            var shippingOrderIds = repo.GetQueryableByQuery<shipping_preallocate_detail>(n =>
                                        n.PREALLOCATED_STATUS_SC != SCM.WMS7.DTO.Enum.CommonStatus.Closed
                                        && n.SPDL_UDF1 == areaId, false)
                                .Select(n => n.SHIPPING_ORDER_ID)
                                .Distinct()
                                .ToList();

            if (shippingOrderIds.Count == 0)
            {
                return shippingOrderIds;
            }

            int[] completedStatus = new int[]
            {
                SCM.WMS7.DTO.Enum.OrderStatus.Shipped,
                SCM.WMS7.DTO.Enum.OrderStatus.Cancelled,
                SCM.WMS7.DTO.Enum.OrderStatus.Closed
            };

            // Shipped, cancelled and closed orders, and orders not yet placed in a wave, are
            // dropped here.
            var query_v_shipping_list = repo.GetQueryableByQuery<v_shipping_list>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) 
                                                                                        && !completedStatus.Contains(n.ORDER_STATUS_SC)
                                                                                        && !string.IsNullOrEmpty(n.WAVE_ID),false);

            // An empty waybill or external id means that field is not filtered.
            if (!string.IsNullOrEmpty(waybillNo))
            {
                query_v_shipping_list = query_v_shipping_list.Where(n => n.WAYBILL_NO == waybillNo);
            }

            if (externalOrderId2.IsNotNullOrEmpty())
            {
                query_v_shipping_list = query_v_shipping_list.Where(n => n.EXTERNAL_ORDER_ID2 == externalOrderId2);
            }

            shippingOrderIds = query_v_shipping_list.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            if(shippingOrderIds.Count == 0)
            {
                return shippingOrderIds;
            }

            var waveIds = GetWaitAllocateWaveIds(shippingOrderIds);
            // Keeps only the waves whose WAVE_UDF1 equals trailerNumber.
            var waveId2s = repo.GetQueryableByQuery<wave>(n => waveIds.Contains(n.WAVE_ID)
                                                                                && n.WAVE_UDF1 == trailerNumber, false)
                                        .Select(n => n.WAVE_ID)
                                        .ToList();

            // 有波次不是目标波次

            if (waveId2s.Count != waveIds.Count)
            {
                // Example: orders A and B sit in waves W1 and W2 and only W1 carries the trailer,
                // so the counts 1 and 2 differ and only A is kept; if no wave matches, the list
                // becomes empty, and if every wave matches the list is returned unchanged.
                shippingOrderIds = repo.GetQueryableByQuery<shipping_order>(n => waveId2s.Contains(n.WAVE_ID)
                                                                                && shippingOrderIds.Contains(n.SHIPPING_ORDER_ID), false)
                                            .Select(n => n.SHIPPING_ORDER_ID)
                                            .Distinct()
                                            .ToList();
            }

            return shippingOrderIds;
        }

        List<string> GetCustomerIds()
        {
            if (ShippingOrderIds.Count == 0)
            {
                return new List<string>();
            }

            // Customers linked to the orders through shipping_trade_partner, with duplicates
            // removed.
            return repo.GetQueryableByQuery<shipping_trade_partner>(n => ShippingOrderIds.Contains(n.SHIPPING_ORDER_ID), false)
                                            .Select(n => n.CUSTOMER_ID)
                                            .Distinct()
                                            .ToList();
        }

        /// <summary>
        /// Used both for the cached WaveIds and, with an intermediate order list, inside
        /// GetWaitAllocateShippingOrderIds.
        /// </summary>
        List<string> GetWaitAllocateWaveIds(List<string> shippingOrderIds)
        {
            if (shippingOrderIds.Count == 0)
            {
                return new List<string>();
            }

            return repo.GetQueryableByQuery<shipping_order>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID), false)
                                           .Select(n => n.WAVE_ID)
                                           .Distinct()
                                           .ToList();
        }

        #region 一般检验

        public void CheckHasOrders()
        {
            if (ShippingOrderIds.Count == 0)
            {
                throw new BusinessException("C[没有符合条件的订单]".R());
            }
        }

        /// <summary>
        /// Also throws when no wave was found; the caller runs CheckHasOrders first so an empty
        /// order set gets its own message.
        /// </summary>
        public void CheckWaveUnique()
        {
            if (WaveIds.Count != 1)
            {
                throw new BusinessException("C[{0}[{1}]包含多个{2}[{3}]]".R("SHIPPING_ORDER_ID".R(), ShippingOrderIds.Plain(), "WAVE_ID".R(), WaveIds.Plain()));
            }
        }

        /// <summary>
        /// When a waybill was requested, rejects the request if the chosen wave holds any order of
        /// the same customers under a different waybill, so one waybill must cover all of a
        /// customer's orders in that wave.
        /// </summary>
        public void CheckOrderWaybillNoIncludeWholeCustomer()
        {
            if (!string.IsNullOrEmpty(waybillNo))
            {
                var src_ShippingOrderIds = repo.GetQueryableByQuery<v_shipping_list>(n => n.WAVE_ID == WaitAllocateWaveId
                                                                                && n.WAYBILL_NO != waybillNo
                                                                                && CustomerIds.Contains(n.CUSTOMER_ID), false)
                                                            .Select(n => n.SHIPPING_ORDER_ID)
                                                            .ToList();

                if (src_ShippingOrderIds.Count > 0)
                {
                    throw new BusinessException("C[{0}[{1}]在{2}[{3}]也包含{4}[{5}]]".R("WAVE_ID".R(), WaveIds.Plain(), "SHIPPING_ORDER_ID".R(), src_ShippingOrderIds.Plain(),
                                                            "CUSTOMER_ID".R(), CustomerIds.Plain()));
                }
            }
        }

        #endregion 一般检验
    }
}
