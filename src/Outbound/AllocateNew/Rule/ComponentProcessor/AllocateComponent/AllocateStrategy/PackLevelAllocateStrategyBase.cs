/*
 * Base for strategies that allocate in units of one pack level of the line's pack. The allocate
 * info and the shared data are fixed by the constructor. Init sets the level and clears the exceed
 * flag, and the control and the exceed flag are set from outside before Allocate runs. Pack
 * details are read through the pack service, which is re-initialised with the line's PackId on
 * each read.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateControl;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateStrategy
{
    public abstract class PackLevelAllocateStrategyBase : IAllocateStrategy
    {
        private ISkuPackService skuPackService;

        protected PackLevelAllocateStrategyBase(ISkuPackService skuPackService, AllocateInfo allocateInfo, AllocateShareData shareData)
        {
            this.skuPackService = skuPackService;
            this.AllocateInfo = allocateInfo;
            this.ShareData = shareData;
        }

        public abstract List<AllocateResultData> Allocate(List<vinventory> invs);

        /// <summary>
        /// When true, a subclass may round the target up by one pack; see PackQtyAllocateStrategy.
        /// </summary>
        protected bool IsExcceedAllocate { get; private set; }

        protected AllocateInfo AllocateInfo { get; private set; }

        protected AllocateShareData ShareData { get; private set; }

        protected string PackLevel { get; private set; }

        public SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateControl.IAllocateControl Control { get; private set; }

        /// <summary>
        /// Set by subclasses during Allocate from the control's completion check.
        /// </summary>
        public bool IsComplete
        {
            get;
            protected set;
        }

        /// <summary>
        /// Re-initialising for a new level also clears the exceed flag, so it has to be set again
        /// after Init.
        /// </summary>
        public void Init(string packLevel)
        {
            PackLevel = packLevel;
            Reset();
        }

        private void Reset()
        {
            IsExcceedAllocate = false;
        }

        public void SetControl(SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateControl.IAllocateControl control)
        {
            Control = control;
        }

        public void SetIsExcceedAllocate(bool isExcceedAllocate)
        {
            IsExcceedAllocate = isExcceedAllocate;
        }

        protected pack_detail GetPackDetail(string packLevel = null)
        {
            // Without an argument the strategy's own level is used.
            packLevel = packLevel ?? PackLevel;
            skuPackService.Init(AllocateInfo.PackId);
            return skuPackService.GetPack(packLevel, false);
        }

        /// <summary>
        /// Throws a BusinessException when the pack has no detail for the given level. The message
        /// names the pack id and the description of PackLevel.
        /// </summary>
        protected void CheckPackDetailExist(string packLevel)
        {
            if (GetPackDetail(packLevel) == null)
            {
                throw new BusinessException(string.Format("{0}[{1}]{2}未设置".R(), "PACK_ID".R(), AllocateInfo.PackId, ((PackageLevel)PackLevel.ToEnum<PackageLevel>()).GetDescription().R()));
            }
        }
    }
}
