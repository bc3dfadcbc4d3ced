/*
 * Helpers for the LPN merge completion event that read what the merge works on and log what they
 * find. GetSourceShippingContainerInfos loads the open, partly picked or picked shipping
 * containers on the given pallets, with their order ids and the orders' rows from the shipping
 * view. GetLocationConvergeInfos lists the available consolidation slots together with their
 * tracked entities. InsertOperation records an operation entry for both containers. All reads go
 * through the shared dbContext.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskEvent
{
    using Quantum.FrameWorkCore.ExceptionEx;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.IService;
    using System.Collections.Generic;
    using System.Linq;

    public partial class LpnMergeLpnCompletedEvent
    {
        /// <summary>
        /// The source shipping containers on the task's pallets (LPN_NO, open, partly picked or picked, as the
        /// target is looked up), each with the shipping orders of its details.
        /// </summary>
        private List<SourceShippingContainerInfo> GetSourceShippingContainerInfos(List<string> lpnIds)
        {
            AddLog($"查询来源出库容器[LPN_NO={string.Join(',', lpnIds)}]");

            // A list of int? because STATUS is compared as a nullable value; containers in any
            // other status are not sources.
            var containerStatusList = new List<int?>() { (int)CommonStatus.Open, (int)CommonStatus.PartialPicked, (int)CommonStatus.Picked };

            var containers = dbContext.shipping_container.Where(container => lpnIds.Contains(container.LPN_NO) && containerStatusList.Contains(container.STATUS)).ToList();
            // If no usable container is found, the event stops with a business error before any
            // detail is read.
            if (containers.Count == 0)
            {
                throw new BusinessException("没有查询到可用的来源出库容器");
            }

            var containerIds = containers.Select(x => x.SHIPPING_CONTAINER_ID).ToList();
            // Only the container and order ids are projected, and one query serves every
            // container.
            var details = dbContext.shipping_container_detail.Where(detail => containerIds.Contains(detail.SHIPPING_CONTAINER_ID))
                .Select(detail => new { detail.SHIPPING_CONTAINER_ID, detail.SHIPPING_ORDER_ID })
                .ToList();
            var orderIds = details.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            // The orders come from v_shipping_list in a single query for all containers.
            var orders = dbContext.v_shipping_list.Where(order => orderIds.Contains(order.SHIPPING_ORDER_ID)).ToList();

            var result = containers.Select(container =>
            {
                // Orders are matched to each container in memory; a container without details gets
                // empty order lists.
                var containerOrderIds = details.Where(x => x.SHIPPING_CONTAINER_ID == container.SHIPPING_CONTAINER_ID).Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
                return new SourceShippingContainerInfo
                {
                    ShippingContainerId = container.SHIPPING_CONTAINER_ID,
                    LPN = container.LPN_NO,
                    UDF18 = container.SCONTAINER_UDF18,
                    ShippingOrderIds = containerOrderIds,
                    ShippingContainer = container,
                    ShippingOrders = orders.Where(x => containerOrderIds.Contains(x.SHIPPING_ORDER_ID)).ToList(),
                };
            }).ToList();

            AddLog($"查询到来源出库容器数据{result.Count}条");
            AddJsonLog(result);
            return result;
        }

        /// <summary>
        /// The available consolidation slots (location_converge in status Available), tracked so that a
        /// reserved slot is saved with the event.
        /// </summary>
        private List<LocationConvergeInfo> GetLocationConvergeInfos()
        {
            // ToList runs first, so the projection happens in memory and LocationConverge keeps
            // the context's own entity, which means a change to it is saved with the event.
            return dbContext.location_converge.Where(x => x.LOC_CONVERGE_STATUS == (int)CommonStatus.Available).ToList()
                .Select(x => new LocationConvergeInfo
                {
                    LocationConvergeId = x.LOC_CONVERGE,
                    UDF1 = x.LOC_UDF1,
                    Status = x.LOC_CONVERGE_STATUS,
                    LocationConverge = x,
                }).ToList();
        }

        /// <summary>
        /// Logs the merge on both shipping containers, as the container move (BaseInfoService.ShippingContainerMove) does.
        /// </summary>
        private void InsertOperation(string sourceShippingContainerId, string targetShippingContainerId)
        {
            var operationService = unityContainer.Resolve<IShippingOperationService>();
            // Both containers get the same entry, built from resource keys. InsertOperation,
            // called after both AddOperationInfoNew calls, passes them to unitOfWorkWarp.
            operationService.AddOperationInfoNew(new List<string> { sourceShippingContainerId }, string.Empty, "WebApiService_000229", string.Empty, "WebApiService_000237", LogBizType.SHIPPING_CONTAINER.ToString(), CommonMethod.GetWhGid(unityContainer));
            operationService.AddOperationInfoNew(new List<string> { targetShippingContainerId }, string.Empty, "WebApiService_000229", string.Empty, "WebApiService_000237", LogBizType.SHIPPING_CONTAINER.ToString(), CommonMethod.GetWhGid(unityContainer));
            operationService.InsertOperation(unitOfWorkWarp);
        }
    }
}
