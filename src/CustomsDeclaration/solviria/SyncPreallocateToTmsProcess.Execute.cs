/*
 * Sends the preallocation details of a set of shipping orders to an external endpoint, one request
 * per waybill number. Init must run first: it stores the order ids and fills the shipping order
 * cache, from which the Orders property takes the orders on first use, while PreallocateDetails
 * queries the repository by the same ids on first use. Execute loads area records, takes a named
 * lock bound to the current warehouse, and for each waybill group builds a ShipmentDTO through
 * BuildPostData and posts it.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using Autofac.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Quantum.Entity;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.Solviria;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.CustomsDeclaration.solviria.Extension;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    /// <summary>
    /// 通知tms更新集拼单下发的预配明细
    /// </summary>
    public class SyncPreallocateToTmsProcess
    {
        /// <summary>
        /// 仓储基础方法
        /// </summary>
        private CrudRepositoryBase repo;
        /// <summary>
        /// Work context from which the repository, caches and warehouse lookups are resolved.
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// 出货单
        /// </summary>
        private List<shipping_order> orders;
        /// <summary>
        /// 缓存出货单数据
        /// </summary>
        private CacheShippingOrderRelatedData relatedData;
        /// <summary>
        /// 预配明细
        /// </summary>
        private List<shipping_preallocate_detail> preallocateDetails;
        /// <summary>
        /// 装箱缓存
        /// </summary>
        private List<pack_detail> packDetails;
        /// <summary>
        /// 出货单号
        /// </summary>
        private List<string> orderIds;

        /// <summary>
        /// Only the repository is resolved here; the order ids and the cache are set up in Init.
        /// </summary>
        public SyncPreallocateToTmsProcess(IWmsWorkContext _unity)
        {
            unity = _unity;
            repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(List<string> orderIds)
        {
            this.orderIds = orderIds;
            relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            // Fills the cache for the given ids with empty lists for orders, order details and
            // stockup details and null for every other argument; Orders reads from this cache
            // afterwards.
            relatedData.Fill(orderIds, new List<shipping_order>(), null, null, new List<shipping_order_detail>(), null, null, null, new List<shipping_stockup_detail>(), null, null, null, null, null, null, null, null, null, null);
        }

        private void PreAreaData()
        {
            // Collects the distinct SPDL_UDF1 values so area records are loaded in one Fill call
            // before BuildPostData looks up areas one detail at a time.
            var areaIds = PreallocateDetails.Select(n => n.SPDL_UDF1).Distinct().ToList();
            unity.Resolve<ILocationAreaFillData>().Fill(areaIds, new List<area>());
        }

        public void Execute()
        {
            // When no orders are found for the ids, nothing is sent: no area data is loaded and
            // the lock is not taken.
            if (Orders.IsEmpty())
            {
                return;
            }

            PreAreaData();

            var client = new IxvitraDecClient();
            var url = "Pro/api/UpdateShipmentAndSyncAsAppointment/";

            // The lock is held across all posts and released when the using block disposes it, so
            // concurrent runs for the same warehouse send one after another.
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("syncPreallcateData"))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                lockManager.Lock();

                //按照waybilno分组
                var orderGroup = Orders.GroupBy(c => c.WAYBILL_NO).ToList();
                foreach (var item in orderGroup)
                {
                    var itemOrderIds = item.Select(c => c.SHIPPING_ORDER_ID).ToList();
                    // Only the details of this group's orders go into the payload; e.g. orders A
                    // and B on waybill W1 get the details whose SHIPPING_ORDER_ID is A or B.
                    var data = BuildPostData(item.ToList(), PreallocateDetails.Where(c => itemOrderIds.Contains(c.SHIPPING_ORDER_ID)).ToList());
                    // A post that throws leaves the loop, so later groups are not sent, and the
                    // using block still releases the lock.
                    client.Post<object, ShipmentDTO>(url, data);

                }



            }
        }

        /// <summary>
        /// Builds one shipment whose lines map each order to its preallocation details as items.
        /// Execute passes orders that share a waybill, so the first order's WAYBILL_NO names the
        /// whole shipment: domain name "D1" and waybill "W100" give shipmentGid "D1.W100".
        /// </summary>
        private ShipmentDTO BuildPostData(List<shipping_order> orders, List<shipping_preallocate_detail> preDetails)
        {
            var warehouse = CommonMethod.GetWh(unity);
            var whconfig = unity.Resolve<IConfigRelatedData>()
                .GetWarehouseConfig(warehouse.WH_GID);

            
            ILocationAreaRelatedData areaData = unity.Resolve<ILocationAreaRelatedData>();

            
            

            var shipment = new Shipment()
            {
                shipmentGid = $"{whconfig.DOMAIN_NAME}.{orders[0].WAYBILL_NO}",
                shipmentLine = new List<ShipmentLine>()
            };

            foreach (var order in orders)
            {
                var sline = new ShipmentLine()
                {
                    orderMovementId = order.SO_ID,
                    items = preDetails.Where(c => c.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).Select(c =>
                    {
                        // Register sets the area that the following Get returns, so it must come
                        // before Get for each detail; when no area is found, oliUdf2 is left null.
                        areaData.Register(c.GetAreaId());

                        return new Items()
                        {
                            itemId = c.SKU_ID,
                            itemName = c.SKU_NAME,
                            orlCount = c.PREALLOCATED_QTY,
                            oliUdf1 = whconfig.WHCONFIGUDF1,
                            oliUdf2 = areaData.Get()?.AREA_ID,
                            oliUdf10 = order.EXTERNAL_ORDER_ID,
                            oliUdf11 = order.SO_ID
                        };
                    }).ToList()
                };
                shipment.shipmentLine.Add(sline);
            }
            return new ShipmentDTO() { shipment = shipment };
        }

        /// <summary>
        /// 出货单(懒加载)
        /// </summary>
        private List<shipping_order> Orders
        {
            get
            {
                if (orders == null)
                {
                    // Taken from the cache filled in Init on first read; later reads return the
                    // same list.
                    orders = relatedData.Orders;
                }
                return orders;
            }
        }
        /// <summary>
        /// 预配明细集合
        /// </summary>
        private List<shipping_preallocate_detail> PreallocateDetails
        {
            get
            {
                if (preallocateDetails == null)
                {
                    // Queried on first use with the ids from Init and kept for the rest of the
                    // instance's life.
                    preallocateDetails = repo.GetByQuery<shipping_preallocate_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID)).ToList();
                }

                return preallocateDetails;
            }
        }
    }
}
