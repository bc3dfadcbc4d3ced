/*
 * Splits shipping stock-up details into LPN groups. The abstract base filters the details, lets a
 * subclass group them by any key, then splits each group with GetPkLogicalDetails. For each of
 * those parts it builds a pallet arrangement and runs the three-argument CalculatorLpn, collecting
 * all the results; while a group is processed, its key is readable through DateGroupKey. The piece
 * variant keeps PIECE-mode details not marked LowTurnover and sizes pallets from a carton looked
 * up in Init, so Init must run first.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using SCM.WMS7.DAO;
using SCM.WMS7.Model.Models;
using Quantum.WebDesignDevelopmentAdapter;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate.CalculatorLpnGroup
{
    public abstract class CalculatorLpnGroupByDataGroupAbstrator : CalculatorLpnGroupAbstrator
    {
        /// <summary>
        /// Holds the grouping from the last CalculatorLpn call that had details.
        /// </summary>
        private Dictionary<object, List<shipping_stockup_detail>> dataGroups;

        /// <summary>
        /// 通过GroupData方法传入自定义的Key，用于区分数据属性，再通过自定义Key确定使用容器
        /// </summary>
        protected dynamic DateGroupKey => dateGroupKey;

        /// <summary>
        /// 通过groupby属性分组缓存
        /// </summary>
        private object dateGroupKey;

        private container containerData { get; set; }

        public CalculatorLpnGroupByDataGroupAbstrator(IWmsWorkContext unity)
            : base(unity)
        {
        }

        public override void Init(ShippingStockupCalculatorLpnDecorator calculatorLpnDecorator)
        {
            base.Init(calculatorLpnDecorator);
            // Without a CONTAINER_ID no container is loaded; with one that matches no row, Init
            // throws ArgumentNullException.
            if (!string.IsNullOrEmpty(Template.CONTAINER_ID))
            {
                containerData = Crud.GetByID<container>(Template.CONTAINER_ID);
                if (this.containerData == null)
                {
                    throw new ArgumentNullException("container", C.R("ShippingWaveStockupModeStrategy_Store_000012"));
                }
            }
        }

        public override List<shipping_stockup_detail> CalculatorLpn(List<shipping_stockup_detail> details)
        {
            var processDetails = GetProcessDetails(details);
            // With nothing to process, the empty filtered list is returned and no grouping runs.
            if (processDetails.Count > 0)
            {
                this.dataGroups = GroupData(processDetails);
                var retVal = new List<shipping_stockup_detail>();

                foreach (var item in this.dataGroups)
                {
                    // Resetting currentPkLogical and setting the group key before each group keeps
                    // one group's state out of the next.
                    this.currentPkLogical = null;
                    this.dateGroupKey = item.Key;
                    var pkLogicals = GetPkLogicalDetails(item.Value);
                    foreach (var itemData in pkLogicals)
                    {
                        var palletArrange = GeneratePalletArrange(itemData.Key);
                        retVal.AddRange(CalculatorLpn(itemData.Key, itemData.Value, palletArrange));
                    }
                }

                return retVal;
            }

            return processDetails;
        }

        protected PalletArrange ContainerSetPalletArrange(PalletArrange pallet)
        {
            // Replaces the pallet's weight and volume limits with the container's, and a null
            // limit becomes 0; without a template container, the pallet is returned unchanged.
            if(!string.IsNullOrEmpty(Template.CONTAINER_ID) && this.containerData != null)
            {
                pallet.TotalCapacity.Weight = containerData.CONTAINER_WEIGHT_LIMIT ?? default;
                pallet.TotalCapacity.Volume = containerData.CONTAINER_VOLUME_LIMIT ?? default;
            }

            return pallet;
        }

        /// <summary>
        /// 根据属性把数据做分组
        /// </summary>
        /// <param name="processDetails"></param>
        /// <returns></returns>
        protected abstract Dictionary<object, List<shipping_stockup_detail>> GroupData(List<shipping_stockup_detail> processDetails);
    }

    /// <summary>
    /// Derives directly from CalculatorLpnGroupAbstrator rather than from the data-group base
    /// above, so it has no group key.
    /// </summary>
    public class CalculatorLpnPieceGroup : CalculatorLpnGroupAbstrator
    {
        protected override string BusinessTableName
            => "LPN_ID";

        public override string GroupType
            => C.R("PIECE");

        public CalculatorLpnPieceGroup(IWmsWorkContext unity)
            : base(unity)
        {
        }

        public override void Init(ShippingStockupCalculatorLpnDecorator calculatorLpnDecorator)
        {
            base.Init(calculatorLpnDecorator);
            // Takes a carton whose CARTON_GROUP equals the template's CARTON_ID; when none
            // matches, Init throws a BusinessException.
            carton = this.Crud.Get<carton>(n => n.CARTON_GROUP == Template.CARTON_ID, false);
            if (carton == null)
            {
                throw new BusinessException(string.Format(C.R("ShippingWaveStockupModeStrategy_Store_000001"), C.R("CARTON_ID"), Template.CARTON_ID));
            }
        }

        protected override bool IsCurrentGroup(shipping_stockup_detail detail)
        {
            // The detail's location is registered and loaded for every detail checked, whether or
            // not it passes the filter below.
            LocData.Register(detail.LOC);
            LocData.GetLocation();

            // A null SSD_UDF1 is not equal to LowTurnover, so such a detail is kept.
            return detail.STOCKUP_MODE == "PIECE"
                && detail.SSD_UDF1 != "LowTurnover";
        }

        protected override PalletArrange GeneratePalletArrange(string pkLogical)
        {
            var pallet = base.GeneratePalletArrange(pkLogical);
            // Null carton limits become 0, and AllowPutInSingle is set true on every pallet built
            // here.
            pallet.TotalCapacity.Weight = carton.WEIGHT_LIMIT ?? default;
            pallet.TotalCapacity.Volume = carton.VOLUME_LIMIT ?? default;
            pallet.AllowPutInSingle = true;

            return pallet;
        }

        private carton carton;
    }
}
