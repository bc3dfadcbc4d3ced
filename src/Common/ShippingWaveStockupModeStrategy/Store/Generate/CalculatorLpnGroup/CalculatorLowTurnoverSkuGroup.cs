/*
 * Sorts piece-mode stock-up details whose SSD_UDF1 is "LowTurnover" into one group and packs them
 * into a carton-sized container. One Init overload looks the carton up from the template and the
 * other takes it from the caller; both reject a carton with a zero or negative volume, weight or
 * quantity limit. IsCurrentGroup picks out matching details and stamps the carton id on them.
 * GeneratePalletArrange then sizes each container from that carton's limits.
 */
using System.Collections.Generic;
using System;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;


namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate.CalculatorLpnGroup
{   
     /// <summary>
     /// 计算容器包分组
     /// 低周转分组
     /// 数量为一的sku为低周转加到一个容器里面
     /// </summary>
    public class CalculatorLowTurnoverSkuGroup: CalculatorLpnGroupAbstrator
    {
        public CalculatorLowTurnoverSkuGroup(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// Set only by an Init overload and read by IsCurrentGroup and GeneratePalletArrange, so
        /// one Init must run before either of them.
        /// </summary>
        private carton carton;
        protected override string BusinessTableName => "LPN_ID";

        public override string GroupType => C.R("PIECE");

        public override void Init(ShippingStockupCalculatorLpnDecorator calculatorLpnDecorator)
        {
            base.Init(calculatorLpnDecorator);
            // The carton is found by its CARTON_GROUP matching the template's CARTON_ID, not by
            // its own id.
            carton = Crud.Get<carton>(n => n.CARTON_GROUP == Template.CARTON_ID);
            if(carton == null)
            {
                throw new BusinessException(string.Format(C.R("ShippingWaveStockupModeStrategy_Store_000001"), C.R("CARTON_ID"), Template.CARTON_ID));

            }
            // These limits later become the container capacity, so zero or negative values are
            // rejected here.
            if(carton.VOLUME_LIMIT <= 0)
            {
                throw new BusinessException(string.Format(C.R("ShippingWaveStockupModeStrategy_Store_000002"), C.R("CARTON_ID"), Template.CARTON_ID));
            }
            if(carton.WEIGHT_LIMIT <= 0)
            {
                throw new BusinessException(string.Format(C.R("ShippingWaveStockupModeStrategy_Store_000003"), C.R("CARTON_ID"), Template.CARTON_ID));
            }
            if(carton.QTY_LIMIT <= 0)
            {
                throw new BusinessException(string.Format(C.R("ShippingWaveStockupModeStrategy_Store_000004"), C.R("CARTON_ID"), Template.CARTON_ID));
            }
        }

        /// <summary>
        /// 从menu参数获取carton_id
        /// </summary>
        public virtual void Init(carton incarton)
        {
            // This overload does not call base.Init, and it applies the same limit checks to the
            // carton the caller passes in.
            carton = incarton;
            if (carton == null)
            {
                throw new BusinessException(string.Format(C.R("ShippingWaveStockupModeStrategy_Store_000001"), C.R("CARTON_ID"), Template.CARTON_ID));

            }
            if (carton.VOLUME_LIMIT <= 0)
            {
                throw new BusinessException(string.Format(C.R("ShippingWaveStockupModeStrategy_Store_000002"), C.R("CARTON_ID"), Template.CARTON_ID));
            }
            if (carton.WEIGHT_LIMIT <= 0)
            {
                throw new BusinessException(string.Format(C.R("ShippingWaveStockupModeStrategy_Store_000003"), C.R("CARTON_ID"), Template.CARTON_ID));
            }
            if (carton.QTY_LIMIT <= 0)
            {
                throw new BusinessException(string.Format(C.R("ShippingWaveStockupModeStrategy_Store_000004"), C.R("CARTON_ID"), Template.CARTON_ID));
            }
        }

        /// <summary>
        /// UDF1是LowTurnover就走这个分组规则
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        protected override bool IsCurrentGroup(shipping_stockup_detail detail)
        {
            // Both conditions must hold, and the UDF1 text must equal "LowTurnover" exactly,
            // including case.
            if(detail.STOCKUP_MODE == nameof(ShippingStockupMode.PIECE) && detail.SSD_UDF1 == "LowTurnover")
            {
                // Matching also writes the carton id onto the detail, so each detail accepted here
                // leaves with this carton assigned.
                detail.CARTON_ID = carton.CARTON_ID;
                return true;
            }
            return false;
        }

        protected override PalletArrange GeneratePalletArrange(string pkLogical)
        {
            var result= base.GeneratePalletArrange(pkLogical);
            result.TotalCapacity.Weight = carton.WEIGHT_LIMIT.GetValueOrDefault();
            result.TotalCapacity.Volume = carton.VOLUME_LIMIT.GetValueOrDefault();
            // The quantity limit is floored to a whole SKU count, so a limit of 12.7 allows 12.
            result.SkuCount =Convert.ToInt32(Math.Floor(carton.QTY_LIMIT.GetValueOrDefault()));
            // Lets a single item fill a container by itself.
            result.AllowPutInSingle = true;
            return result;
        }

       



    }
}
