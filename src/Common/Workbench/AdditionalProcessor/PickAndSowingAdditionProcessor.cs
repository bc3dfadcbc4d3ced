/*
 * For orders whose picking is done, picks each of their open shipping containers. When the
 * container's order has an open sowing grid-port task, it marks that task complete and frees the
 * grid port once the task counts as completed. Init supplies the order ids before Exceute. Inside
 * each container's iteration, commits are held with ProhibitCommit and made once at the end, so
 * each container's changes are committed separately.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.GridPortOrder;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Workbench.AdditionalProcessor
{
    public partial class PickAndSowingAdditionProcessor : ICommandProcessor
    {
        IGridPortOrderCompleted gridPortOrderCompleted;
        IShippingContainerServiceNew shippingContainerService;
        IGridPortOrderDataProcessor gridPortOrderData;
        Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        IGridPortService gridPortService;
        List<string> shippingOrderIds;
        CrudRepositoryBase repo;
        public PickAndSowingAdditionProcessor(CrudRepositoryBase repo,IShippingContainerServiceNew shippingContainerService, IGridPortService gridPortService, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap,
            IGridPortOrderDataProcessor gridPortOrderData, IGridPortOrderCompleted gridPortOrderCompleted)
        {
            this.shippingContainerService = shippingContainerService;
            this.gridPortOrderCompleted = gridPortOrderCompleted;
            this.gridPortOrderData = gridPortOrderData;
            this.gridPortService = gridPortService;
            this.unitOfWorkWrap = unitOfWorkWrap;
            this.repo = repo;
        }
        public void Init(List<string> shippingOrderIds)
        {
            this.shippingOrderIds = shippingOrderIds;
        }
        public void Exceute()
        {
            // The field is replaced, so only orders with something picked and nothing allocated go
            // on.
            shippingOrderIds = this.Filter(shippingOrderIds);
            if (this.shippingOrderIds.IsEmpty()) return;
            // Containers are linked to orders through SCONTAINER_UDF18, which holds the shipping
            // order id.
            var containerIds = GetContainerIds();
            // Order ids are taken back from the containers found, with duplicates removed.
            var orderIds = GetShippingOrderIds(containerIds);
            // Open task rows are loaded once before the loop; later status changes inside the loop
            // are not reloaded here.
            var gridOrderDatas = GetProcessData(orderIds);
            foreach (var containerId in containerIds)
            {
                unitOfWorkWrap.ProhibitCommit();
                this.shippingContainerService.Init(containerId);
                // Matched on the order id kept in the current container's SCONTAINER_UDF18.
                var gridOrderData = gridOrderDatas.FirstOrDefault(f => f.SHIPPING_ORDER_ID == this.shippingContainerService.Order.SCONTAINER_UDF18);
                // The container is picked whether or not a task row matched.
                this.shippingContainerService.Pick();
                if (gridOrderData != null)
                {
                    this.gridPortOrderData.Completed(gridOrderData.GUID);
                    this.gridPortOrderCompleted.Init(gridOrderData);
                    if (this.gridPortOrderCompleted.IsCompleted)
                    {
                        // SCONTAINER_UDF19 supplies the grid port id to free.
                        this.gridPortService.FreeGridPort(this.shippingContainerService.Order.SCONTAINER_UDF19);
                    }
                }
                unitOfWorkWrap.ResetCommit();
                unitOfWorkWrap.Commit();


            }
        }

        private List<string> GetContainerIds()
        {
            // Only New and PartPick containers are picked again.
            var canStatus = new int?[] { ShippingContainerStatus.New, ShippingContainerStatus.PartPick };
            return repo.GetQueryableByQuery<shipping_container>(s => this.shippingOrderIds.Contains(s.SCONTAINER_UDF18)
                              && canStatus.Contains(s.STATUS)).Select(s => s.SHIPPING_CONTAINER_ID).ToList();
        }
        public List<wave_pick_task_customer_split> GetProcessData(List<string> orderIds)
        {
            // A null STATUS is compared as the int default value.
            var completedStatus = new int[] { GridPortOrderDataStatus.Close, GridPortOrderDataStatus.Complete };
            return repo.GetByQuery<wave_pick_task_customer_split>(w => orderIds.Contains(w.SHIPPING_ORDER_ID)
                        && !completedStatus.Contains(w.STATUS.GetValueOrDefault()));

        }
        /// <summary>
        /// Keeps the orders whose picking is complete: something picked and nothing left allocated
        /// (the pick completion rate of the workbench data source is 1).
        /// </summary>
        private List<string> Filter(List<string> orderIds)
        {
            // An empty or missing list returns an empty list without a query.
            if (orderIds.IsEmpty()) return new List<string>();
            // Null quantities count as 0. For example, allocated 0 and picked 5 is kept, allocated
            // 2 and picked 5 is dropped, and allocated 0 and picked 0 is dropped.
            return repo.GetQueryableByQuery<shipping_order>(w => orderIds.Contains(w.SHIPPING_ORDER_ID)
                    && (w.TOTAL_ALLOCATED_QTY ?? 0) == 0 && (w.TOTAL_PICKED_QTY ?? 0) > 0)
                .Select(s => s.SHIPPING_ORDER_ID).ToList();
        }

        public List<string> GetShippingOrderIds(List<string> containerIds)
        {
            // Distinct so an order with several containers appears once.
            return repo.GetQueryableByQuery<shipping_container>(w => containerIds.Contains(w.SHIPPING_CONTAINER_ID)).Select(s => s.SCONTAINER_UDF18).Distinct().ToList();
        }
    }
}
