/*
 * Sends preallocation data for shipping orders to an external shipment endpoint, one post per
 * waybill. Orders come from the order cache and preallocation rows are queried by orderIds; each
 * is loaded once on first use. PreAreaData runs before any post. The posts happen under a named
 * lock set for the warehouse, and each waybill group is passed with its matching preallocation
 * rows to BuildPostData.
 */
using AutoMapper;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.Message;
using SCM.WMS7.DTO.CustomsDeclaration.Solviria;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Components;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.LopCommonProcess;
using Log;
using SCM.WMS7.Service.CustomsDeclaration.solviria.Extension;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    public partial class SyncPreallocateToTmsProcess
    {
        private CrudRepositoryBase repo;
        private IWmsWorkContext unity;
        private List<shipping_order> orders;
        private CacheShippingOrderRelatedData relatedData;
        private List<shipping_preallocate_detail> preallocateDetails;
        private List<pack_detail> packDetails;
        private List<string> orderIds;

        public void Execute()
        {

            // When StringHelper.IsEmpty reports no cached orders, nothing is locked and nothing is
            // posted.
            if (StringHelper.IsEmpty(Orders))
            {
                return;
            }
            PreAreaData();

            var client = new IxvitraDecClient();
            var api = "Pro/api/UpdateShipmentAndSyncAsAppointment/";

            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("syncPreallcateData"))
            {
                // The warehouse ID is set on the lock before Lock is called, which ties the named
                // lock to this warehouse.
                locker.SetWhId(CommonMethod.GetWhGid(unity));
                locker.Lock();
                // Orders that share a WAYBILL_NO go out in a single post.
                foreach (var orderGroupByWaybillNo in Orders.GroupBy(c => c.WAYBILL_NO))
                {
                    var itemOrderIds = orderGroupByWaybillNo.Select(c => c.SHIPPING_ORDER_ID).ToList();
                    // Each group gets only the preallocation rows whose SHIPPING_ORDER_ID belongs
                    // to that group.
                    var postData = BuildPostData(orderGroupByWaybillNo.ToList(), PreallocateDetails.Where(c => itemOrderIds.Contains(c.SHIPPING_ORDER_ID)).ToList());
                    client.Post<object, ShipmentDTO>(api, postData);
                }
            }
        }

        private List<shipping_order> Orders
        {
            get
            {
                // Read from the cache once and then kept, so later changes to the cache are not
                // seen in this run.
                if (orders == null)
                {
                    orders = relatedData.Orders;
                }
                return orders;
            }
        }

        private List<shipping_preallocate_detail> PreallocateDetails
        {
            get
            {
                if (preallocateDetails == null)
                {
                    // Queried once for all orderIds and then filtered in memory for each waybill
                    // group.
                    preallocateDetails = repo.GetByQuery<shipping_preallocate_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID)).ToList();
                }
                return preallocateDetails;
            }
        }
    }
}
