/*
 * Sows a quantity of one SKU from a source LPN into target LPNs for a shipping order, then puts
 * the source LPN into picking. Init stores the inputs, primes the order container service with the
 * order and LPN, registers the order in the cached related data and points the container service
 * at the LPN. Exceute runs Sowing and then LpnPick. Sowing checks the quantity and asks the pick
 * service to split it over pick details. It narrows the target list, runs the order and wave
 * checks, and creates the order's container when none exists. Finally it reopens an already picked
 * shipping container and writes the details as a part pick.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CustomsDeclaration.QUARETOR.ShippingContainerService;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    public partial class ContainerBindingProcess : ICommandProcessor
    {
        private IShippingPickService shippingPickService;
        private IShippingContainerServiceNew shippingContainerService;
        private TaskOrderShippingContainerService orderContainerService;

        private CacheShippingOrderRelatedData relatedData;
        private CustomizedContainerService containerService;
        private CrudRepositoryBase repo;

        private List<string> toLpnIds;
        /// <summary>
        /// Keeps the list exactly as passed to Init. Sowing replaces toLpnIds with a new narrowed
        /// list, so this reference still holds the caller's full list.
        /// </summary>
        private List<string> allToLpnIds;
        private decimal sowingQty;
        private string skuId;
        private bool isOrderRelatedWaveMustAllPicked;

        public ContainerBindingProcess(CacheShippingOrderRelatedData relatedData, IShippingPickService shippingPickService, CustomizedContainerService containerService, TaskOrderShippingContainerService orderContainerService, IShippingContainerServiceNew shippingContainerService, CrudRepositoryBase repo)
        {
            this.repo = repo;
            this.shippingPickService = shippingPickService;
            this.orderContainerService = orderContainerService;
            this.shippingContainerService = shippingContainerService;
            this.containerService = containerService;
            this.relatedData = relatedData;
        }

        /// <summary>
        /// A copy of the split from CalcSowingQty, keyed by pick detail with the quantity sown into
        /// it. It is assigned before the empty check, so it is set even when Sowing then throws.
        /// </summary>
        public Dictionary<shipping_pick_detail, decimal> Data { get; private set; }
        public bool IsOrderSowCompleted { get; private set; }
        public bool IsSowingBigItem { get; private set; }
        public List<string> ToLpnIds { get { return toLpnIds; } }
        /// <summary>
        /// Read only by CheckOrderRelatedWaveMustAllPicked, so it must be set before Exceute. It
        /// defaults to false, which skips the wave check.
        /// </summary>
        public void SetOrderRelatedWaveMustAllPicked(bool isOrderRelatedWaveMustAllPicked)
        {
            this.isOrderRelatedWaveMustAllPicked = isOrderRelatedWaveMustAllPicked;
        }

        public void Init(List<string> toLpnIds, string shippingOrderId, string skuId, string lpnId, decimal sowingQty)
        {
            this.skuId = skuId;
            this.toLpnIds = toLpnIds;
            this.allToLpnIds = toLpnIds;
            this.sowingQty = sowingQty;

            orderContainerService.Init(null, shippingOrderId, lpnId, true);
            relatedData.Register(shippingOrderId, null);
            containerService.Init(lpnId);
        }

        public void Exceute()
        {
            Sowing();

            LpnPick();
        }

        private void Sowing()
        {
            CheckSowingQty();

            // Saved because CheckToLpnIdCanSowing re-points the container service at each target,
            // and the source container is needed again below.
            var containerId = containerService.ContainerId;
            var data = shippingPickService.CalcSowingQty(relatedData.OrderId, skuId, toLpnIds, sowingQty);

            // The target list is narrowed to the targets that actually received quantity. For
            // example, passing A, B and C when details come back only for A leaves [A], and later
            // checks and messages use the narrowed list.
            toLpnIds = data.Keys.Select(n => n.TO_LPN_ID).Distinct().ToList();
            CheckToLpnIdCanSowing();

            Data = data.ToDictionary(n => n.Key, n => n.Value);
            CheckHasSowingData(data);
            orderContainerService.CheckMatch();
            orderContainerService.CheckCanPick();

            SetIsSowingBigItem(data);
            CheckOrderRelatedWaveMustAllPicked();

            // With no container yet on the order, the source container must exist and be in
            // EmptyLoad before an order container is created with the UDF built below.
            if (orderContainerService.Order == null)
            {
                containerService.Init(containerId);
                containerService.CheckExist();
                containerService.CheckEmptyLoadInTheWarehouse();
                orderContainerService.Create(BuildContaierUdf());
            }

            // A shipping container already marked picked is taken back out of picked, and its UDF
            // is rewritten before new details are added.
            if (shippingContainerService.IsPicked)
            {
                shippingContainerService.CancelPick();
                shippingContainerService.ChangeUdf(BuildContaierUdf());
            }
            shippingContainerService.AddOrUpdateDetails(data);
            shippingContainerService.PartPick();
        }

        private void CheckOrderRelatedWaveMustAllPicked()
        {
            // The wave check is skipped when the flag is off or when a big (DJ) item is being
            // sown.
            if (!isOrderRelatedWaveMustAllPicked || IsSowingBigItem)
            {
                return;
            }
            var waveId = relatedData.GetOrder()?.WAVE_ID;
            if (string.IsNullOrEmpty(waveId))
            {
                return;
            }

            var djType = LocConvergeType.DJ.Code();
            var pickCompletedStatus = new string[] { WaveTaskStatus.Picked, WaveTaskStatus.Cancelled };
            // Any task in the wave whose type is not DJ and whose status is neither Picked nor
            // Cancelled blocks sowing.
            if (repo.GetQueryableByQuery<wave_pick_task>(n => n.WAVE_ID == waveId && n.PICK_TASK_TYPE != djType && !pickCompletedStatus.Contains(n.TASK_STATUS)).Any())
            {
                throw new BusinessException(string.Format("{0}[{1}]有小件任务未拣货完成不允许播种".R(), "WAVE_ID".R(), waveId));
            }
        }

        private void SetIsSowingBigItem(Dictionary<shipping_pick_detail, decimal> sowingData)
        {
            // True as soon as any sown pick detail has PICK_UDF1 equal to the DJ description. It
            // decides both the wave check and the UDF.
            IsSowingBigItem = sowingData.Keys.Any(n => n.PICK_UDF1 == LocConvergeType.DJ.GetDescription());
        }

        private UDFSettingDTO BuildContaierUdf()
        {
            // Big items get no UDF, and every other sowing gets UDF6 = "Y".
            if (IsSowingBigItem)
            {
                return null;
            }
            return new UDFSettingDTO() { UDF6 = "Y" };
        }

        private void CheckToLpnIdCanSowing()
        {
            // Targets are checked only while the order has no container. Each one must exist and
            // already be Picked. Known ids use the loaded record; unknown ids are set by id, so
            // CheckExist raises for them.
            if (orderContainerService.Order == null)
            {
                var containerId = containerService.ContainerId;
                var containers = repo.GetByIDs<container>(n => n.CONTAINER_ID, toLpnIds).ToDictionary(n => n.CONTAINER_ID, n => n);
                foreach (var item in toLpnIds)
                {
                    if (containers.ContainsKey(item))
                    {
                        containerService.Init(containers[item]);
                    }
                    else
                    {
                        containerService.Init(item);
                    }
                    containerService.CheckExist();
                    containerService.CheckLoadStatusPicked();
                }
                // Restores the source container so that the following steps act on it again.
                containerService.Init(containerId);
            }
        }

        private void CheckSowingQty()
        {
            // Zero or negative quantities are rejected before the pick service is called.
            if (sowingQty <= 0)
            {
                throw new BusinessException(string.Format("播种量必须大于0".R(), toLpnIds.Plain(), relatedData.OrderId, skuId));
            }
        }

        private void CheckHasSowingData(Dictionary<shipping_pick_detail, decimal> sowingData)
        {
            if (sowingData.Count == 0)
            {
                throw new BusinessException(string.Format("目标容器[{0}]订单[{1}]货品[{2}]没有可播种量".R(), toLpnIds.Plain(), relatedData.OrderId, skuId));
            }
        }

        private void LpnPick()
        {
            // A Picked source is first moved back to Picking, because BeginPick accepts only
            // EmptyLoad or Picking unless IncludePicked is set. BeginPick then finds the status
            // unchanged and writes nothing more.
            if (containerService.IsPicked)
            {
                containerService.CancelPick();
            }
            containerService.BeginPick();
            AutoPickedLpnId();
        }

        public string LocConverge { get; private set; }
    }
}
