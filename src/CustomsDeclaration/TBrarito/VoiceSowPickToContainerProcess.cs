/*
 * Gathers voice-sow picks per container and loads them into shipping containers. Init stores the
 * request and order ids and creates the container-to-picks map, so it must run before that map is
 * filled or Exceute is called. The private helpers stamp pick rows and add up quantities per
 * container and pick row. They throw BusinessException when a customer or unit has nothing to pick
 * or a quantity exceeds what is allocated. Exceute then walks the map and, through the container
 * service, creates or checks each container and adds its picks.
 */
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WCF;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.CustomsDeclaration.TBrarito;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.ShippingWave;
using SCM.WMS7.Service.Common.ShippingWaveStockupMode;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Common.UomDealConvertRule;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.ServiceNew;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.TBrarito
{
    public class VoiceSowPickToContainerProcess : IGenerateShippingPickDetailProcess, IPickAdditionProcess, IDataProcessor<shipping_pick_detail>
    {
        CrudRepositoryBase repo;
        VoiceSowPickDTO pickDTO;
        List<string> orderIds;
        CacheShippingOrderRelatedData relatedData;
        IShippingContainerServiceNew containerService;

        public VoiceSowPickToContainerProcess(Quantum.Framework.IWmsWorkContext unity)
        {
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            this.containerService = unity.Resolve<IShippingContainerServiceNew>();
        }
        public void Init(VoiceSowPickDTO pickDTO, List<string> orderIds)
        {
            this.pickDTO = pickDTO;
            this.orderIds = orderIds;
            // Each Init makes a fresh map, so picks gathered before are dropped.
            ContainerPickDetals = new Dictionary<string, Dictionary<shipping_pick_detail, decimal>>();
        }
        /// <summary>
        /// Maps container id to pick row to the quantity to load into that container;
        /// SetContainerPickDetails fills it and Exceute reads it.
        /// </summary>
        public Dictionary<string, Dictionary<shipping_pick_detail, decimal>> ContainerPickDetals { get; private set; }

        public Dictionary<shipping_pick_detail, decimal> Data { get; set; }

        /// <summary>
        /// The pick quantities of the voice sow lines. Not shown: VoiceSowPickDTO carries no members
        /// in this tree (which sow lines, containers and quantities it holds is shown nowhere) and
        /// nothing calls this process.
        /// </summary>
        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            throw new System.NotSupportedException("VoiceSowPickToContainerProcess.GetProcessData is not in this tree.");
        }

        private void FillPickDetail(shipping_pick_detail pickDetail, VoiceSowPickDetail detailDto)
        {
            pickDetail.PICKED_BY = detailDto.PickedBy;
            pickDetail.PICKED_DATE = detailDto.PickedTime;
            // Rows picked this way are marked with device type VP, along with the picker and pick
            // time from the voice line.
            pickDetail.OPERATION_DEVICE_TYPE = "VP";
        }

        private void SetContainerPickDetails(string containerId, shipping_pick_detail pickDetail, decimal pickQty)
        {
            // Quantities accumulate: the same pick row sent to container C1 with 2 and then 3 is
            // stored as 5, while the same row in another container gets its own entry. Every inner
            // map created here starts with one entry, which Exceute relies on.
            if (ContainerPickDetals.ContainsKey(containerId))
            {
                if (ContainerPickDetals[containerId].ContainsKey(pickDetail))
                {
                    ContainerPickDetals[containerId][pickDetail] += pickQty;
                }
                else
                {
                    ContainerPickDetals[containerId].Add(pickDetail, pickQty);
                }
            }
            else
            {
                ContainerPickDetals.Add(containerId, new Dictionary<shipping_pick_detail, decimal>() { { pickDetail, pickQty } });
            }
        }

        private void CheckUomHasPickDetail(VoiceSowPickDetail detailDto, List<shipping_pick_detail> uomPickDetails)
        {
            if (!uomPickDetails.Any())
            {
                throw new BusinessException("客户" + detailDto.CustomerId + ",单位" + detailDto.UomId + "没有可拣货的分配明细");
            }
        }

        private void CheckCustomerHasPickDetail(string customerId, IEnumerable<shipping_pick_detail> customerPickDetailSearch)
        {
            if (!customerPickDetailSearch.Any())
            {
                throw new BusinessException("客户" + customerId + "没有可拣货的分配明细");
            }
        }
        private void CheckQtyIsExceed(VoiceSowPickDetail detail, List<shipping_pick_detail> picks, decimal pickQty)
        {
            decimal totalReplenishQty = pickQty;
            // Sum skips null allocations. With allocations 5, null and 3 the limit is 8: a pick of
            // 9 throws, while a pick of exactly 8 passes.
            decimal? totalPendingMove = picks.Sum(x => x.ALLOCATED_QTY);
            if (totalReplenishQty > totalPendingMove && totalPendingMove != null)
            {
                throw new BusinessException("客户" + detail.CustomerId + "单位" + detail.UomId + "拣货量大于可拣货量");
            }
        }

        public void Exceute(List<shipping_pick_detail> data)
        {
            foreach (var item in ContainerPickDetals)
            {
                // The customer comes from the related data of the first pick row's order, so the
                // whole container is checked against that one order's customer.
                var trade = relatedData.Parters.Find(x => x.SHIPPING_ORDER_ID == item.Value.First().Key.SHIPPING_ORDER_ID);
                containerService.Init(item.Key);
                // An unknown container id is created for that customer in EDI mode. An existing
                // container must already belong to the same customer; otherwise the exception
                // stops the loop at that container, after earlier containers were already loaded.
                if (containerService.Order == null)
                {
                    containerService.Create(new ShippingContainerEditDTO()
                    {
                        SHIPPING_CONTAINER_ID = item.Key,
                        CUSTOMER_ID = trade.CUSTOMER_ID,
                        CUSTOMER_NAME = trade.CUSTOMER_NAME,
                        CONTAINER_CREATION_MODE = ShippingContainerCreateMode.EDI
                    });
                }
                else if (containerService.Order.CUSTOMER_ID != trade.CUSTOMER_ID)
                {
                    throw new BusinessException("容器" + item.Key + "客户不一致");
                }
                // The details are added before PartPick runs on the container.
                containerService.AddOrUpdateDetails(item.Value);
                containerService.PartPick();
            }
        }

        public void SetSplitPickedIds(Dictionary<string, string> splitPickIds)
        {

        }
    }
}
