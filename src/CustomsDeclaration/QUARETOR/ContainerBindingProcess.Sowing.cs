/*
 * Records a sowing step: a quantity of one SKU from a source container for one shipping order is
 * spread into target containers, and the source container's pick is then reopened. After
 * SetOrderRelatedWaveMustAllPicked and Init have set the order, SKU, source container, targets and
 * quantity, Exceute runs Sowing and then LpnPick. Sowing checks the input, asks the pick service
 * how much each pick detail receives, checks the targets and wave, then creates or reopens the
 * order's container record and writes the details. If no picked quantity on the order is left
 * unsown, the order's container record is picked and its converge location is exposed through
 * LocConverge.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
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
    public class ContainerBindingProcess : ICommandProcessor
    {
        private IShippingPickService shippingPickService;
        private IShippingContainerServiceNew shippingContainerService;
        private TaskOrderShippingContainerService orderContainerService;
        private CacheShippingOrderRelatedData relatedData;
        private CustomizedContainerService containerService;
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        /// <summary>
        /// Replaced during Sowing by the targets that actually received quantity.
        /// </summary>
        private List<string> toLpnIds;
        /// <summary>
        /// Keeps the reference passed to Init; AutoPickedLpnId filters by these caller-given
        /// targets, not the narrowed toLpnIds.
        /// </summary>
        private List<string> allToLpnIds;
        private decimal sowingQty;
        private string skuId;
        /// <summary>
        /// When true, small-item sowing is refused while the order's wave has unfinished non-DJ
        /// pick tasks.
        /// </summary>
        private bool isOrderRelatedWaveMustAllPicked;

        /// <summary>
        /// Only stores the collaborators; Init must be called before Exceute.
        /// </summary>
        public ContainerBindingProcess(CacheShippingOrderRelatedData relatedData, IShippingPickService shippingPickService, CustomizedContainerService containerService,
            TaskOrderShippingContainerService orderContainerService, IShippingContainerServiceNew shippingContainerService, Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo)
        {
            this.repo = repo;
            this.shippingPickService = shippingPickService;
            this.orderContainerService = orderContainerService;
            this.shippingContainerService = shippingContainerService;
            this.containerService = containerService;
            this.relatedData = relatedData;
        }

        /// <summary>
        /// 拣货数据明细集合
        /// </summary>
        public Dictionary<shipping_pick_detail, decimal> Data { get; private set; }

        /// <summary>
        /// 目标容器对应的订单是否播种完成
        /// </summary>
        public bool IsOrderSowCompleted { get; private set; }

        /// <summary>
        /// True when any sown pick detail's PICK_UDF1 equals the description of LocConvergeType.DJ;
        /// set in Sowing before the wave check and the UDF build read it.
        /// </summary>
        public bool IsSowingBigItem { get; private set; }

        public List<string> ToLpnIds
        {
            get
            {
                return toLpnIds;
            }
        }

        /// <summary>
        /// 订单货品是否要求订单所在波次所有小件任务必须全部完成方能播种
        /// </summary>
        /// <param name="isOrderRelatedWaveMustAllPicked"></param>
        public void SetOrderRelatedWaveMustAllPicked(bool isOrderRelatedWaveMustAllPicked)
        {
            this.isOrderRelatedWaveMustAllPicked = isOrderRelatedWaveMustAllPicked;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="toLpnIds"></param>
        /// <param name="shippingOrderId"></param>
        /// <param name="lpnId"></param>
        public void Init(List<string> toLpnIds, string shippingOrderId, string skuId, string lpnId, decimal sowingQty)
        {
            this.skuId = skuId;
            this.toLpnIds = toLpnIds;
            this.allToLpnIds = toLpnIds;
            this.sowingQty = sowingQty;
            this.orderContainerService.Init(null, shippingOrderId, lpnId, true);
            this.relatedData.Register(shippingOrderId);
            this.containerService.Init(lpnId);
        }

        /// <summary>
        /// 执行
        /// </summary>
        public void Exceute()
        {
            Sowing();
            LpnPick();
        }

        /// <summary>
        /// 播种
        /// </summary>
        private void Sowing()
        {
            CheckSowingQty();
            var originLpnId = containerService.ContainerId;
            var sowingData = this.shippingPickService.CalcSowingQty(relatedData.OrderId, skuId, toLpnIds, sowingQty);
            // Narrows the targets to those with a positive share, e.g. targets A, B, C with only A
            // and C receiving quantity become A and C.
            this.toLpnIds = sowingData.Keys.Select(n => n.TO_LPN_ID).Distinct().ToList();
            CheckToLpnIdCanSowing();

            // Copied into a new dictionary so Data is a separate collection from the one passed on
            // to the container services.
            this.Data = sowingData.ToDictionary(n => n.Key, n => n.Value);
            CheckHasSowingData(sowingData);

            this.orderContainerService.CheckMatch();
            this.orderContainerService.CheckCanPick();
            SetIsSowingBigItem(sowingData);
            CheckOrderRelatedWaveMustAllPicked();
            // No container record exists yet for this order, so the source container is reloaded
            // and checked before one is created.
            if (orderContainerService.Order == null)
            {
                this.containerService.Init(originLpnId);
                this.containerService.CheckExist();
                this.containerService.CheckEmptyLoadInTheWarehouse();
                this.orderContainerService.Create(BuildContaierUdf());
            }
            // A record already marked picked is reopened before details are added, and its UDF is
            // rebuilt so a later small-item sow sets UDF6 again.
            if (this.shippingContainerService.IsPicked)
            {
                this.shippingContainerService.CancelPick();
                this.shippingContainerService.ChangeUdf(BuildContaierUdf());
            }

            this.shippingContainerService.AddOrUpdateDetails(sowingData);
            // Leaves the record part-picked; AutoPickedLpnId picks it fully only if nothing on the
            // order remains unsown.
            this.shippingContainerService.PartPick();
        }

        private void CheckOrderRelatedWaveMustAllPicked()
        {
            // The check applies only to small-item sowing with the setting on; orders without a
            // wave id are also let through below.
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
            var pickCompletedStatus = new[] { WaveTaskStatus.Picked, WaveTaskStatus.Cancelled };
            // Any task in the wave that is not of type DJ and is neither Picked nor Cancelled
            // blocks the sow.
            if (this.repo.GetQueryableByQuery<wave_pick_task>(n => n.WAVE_ID == waveId && n.PICK_TASK_TYPE != djType && !pickCompletedStatus.Contains(n.TASK_STATUS)).Any())
            {
                throw new BusinessException(string.Format("{0}[{1}]有小件任务未拣货完成不允许播种".R(), "WAVE_ID".R(), waveId));
            }
        }

        private void SetIsSowingBigItem(Dictionary<shipping_pick_detail, decimal> sowingData)
        {
            IsSowingBigItem = sowingData.Keys.Any(n => n.PICK_UDF1 == LocConvergeType.DJ.GetDescription());
        }

        private UDFSettingDTO BuildContaierUdf()
        {
            // Big-item sowing passes no UDF; small-item sowing marks the container record with
            // UDF6 = "Y".
            if (IsSowingBigItem == true)
            {
                return null;
            }

            return new UDFSettingDTO() { UDF6 = "Y" };
        }

        private void CheckToLpnIdCanSowing()
        {
            // Targets are checked only when the order has no container record yet; every target
            // must exist and have a picked load status.
            if (this.orderContainerService.Order == null)
            {
                var originLpnId = this.containerService.ContainerId;
                // Containers already in the repository are loaded as entities; missing ids are
                // passed as plain ids so CheckExist can reject them.
                var map = this.repo.GetByIDs<container>(n => n.CONTAINER_ID, toLpnIds)
                    .ToDictionary(n => n.CONTAINER_ID, n => n);
                foreach (var id in toLpnIds)
                {
                    if (map.ContainsKey(id))
                    {
                        this.containerService.Init(map[id]);
                    }
                    else
                    {
                        this.containerService.Init(id);
                    }
                    this.containerService.CheckExist();
                    this.containerService.CheckLoadStatusPicked();
                }

                // Restores the source container so later steps act on it again.
                this.containerService.Init(originLpnId);
            }
        }

        private void CheckSowingQty()
        {
            // Zero or negative quantity is refused before any lookup, e.g. sowingQty 0 throws
            // here.
            if (sowingQty <= 0)
            {
                throw new BusinessException(string.Format("播种量必须大于0".R(), this.toLpnIds.Plain(), this.relatedData.OrderId, this.skuId));
            }
        }

        private void CheckHasSowingData(Dictionary<shipping_pick_detail, decimal> sowingData)
        {
            // Thrown when the pick service returned no pick detail with quantity to sow for these
            // targets.
            if (sowingData.Count == 0)
            {
                throw new BusinessException(string.Format("目标容器[{0}]订单[{1}]货品[{2}]没有可播种量".R(), this.toLpnIds.Plain(), this.relatedData.OrderId, this.skuId));
            }
        }

        /// <summary>
        /// 托拣货
        /// </summary>
        private void LpnPick()
        {
            // A source container already marked picked is reopened so BeginPick starts from an
            // unpicked state.
            if (this.containerService.IsPicked)
            {
                containerService.CancelPick();
            }
            containerService.BeginPick();

            AutoPickedLpnId();
        }

        public string LocConverge
        {
            get; private set;
        }

        /// <summary>
        /// 新版播种后，会自动将订单相关并且未拣货的托一块进行拣货
        /// </summary>
        private void AutoPickedLpnId()
        {
            // Goes on only if every cached pick of this order has PICKED_QTY no greater than
            // SOWING_QTY, e.g. picked 10 and sown 10.
            if (!this.relatedData.GetPicks().Any(n => n.PICKED_QTY > n.SOWING_QTY))
            {
                //如果原有数据已经播种过了
                var data = this.repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == this.relatedData.OrderId && n.SKU_ID != this.skuId && n.PICKED_QTY > n.SOWING_QTY && allToLpnIds.Contains(n.TO_LPN_ID))
                   .Any();
                if (!data)
                {
                    if (!this.shippingContainerService.IsLocConvergeBinded)
                    {
                        // The converge location is bound once, from the first cached pick's
                        // DROP_ID, only if none is bound yet.
                        this.shippingContainerService.BindLocConverge(this.relatedData.GetPicks().First().DROP_ID);
                    }
                    this.shippingContainerService.Pick();
                    this.containerService.Picked();
                    IsOrderSowCompleted = true;
                    LocConverge = this.shippingContainerService.Order.LOC_CONVERGE;
                }
            }
        }

        /// <summary>
        /// The steps this sowing plans, worked out before any data changes (ContainerBinding hands them to Postprocessor after the
        /// commit). PickingSteps carries no step the tree shows, so the plan is the object handed in.
        /// </summary>
        public SCM.WMS7.DTO.CustomsDeclaration.QUARETOR.PickingSteps ExplanAction(SCM.WMS7.DTO.CustomsDeclaration.QUARETOR.PickingSteps steps)
        {
            return steps;
        }

        /// <summary>
        /// Runs, after the commit, the steps ExplanAction planned. PickingSteps carries no step the tree shows, so there is nothing
        /// to run.
        /// </summary>
        public void Postprocessor(SCM.WMS7.DTO.CustomsDeclaration.QUARETOR.PickingSteps steps)
        {
        }

        public bool IsOrderAllSowCompleted()
        {
            // A big-item sow never reports the whole order as done.
            if (IsSowingBigItem == true)
            {
                return false;
            }

            if (this.IsOrderSowCompleted == false)
            {
                return false;
            }

            // Returns true only when no small-item pick detail of the order is still New, or
            // Picked with PICKED_QTY above SOWING_QTY.
            var type = "小件";
            return !this.repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == relatedData.OrderId && (n.ORDER_STATUS_SC == OrderStatus.New || (n.ORDER_STATUS_SC == OrderStatus.Picked && n.PICKED_QTY > n.SOWING_QTY)) && n.PICK_UDF1 == type).Any();
        }
    }
}
