/*
 * Piece-location LPN grouping variant: each pallet arrangement is marked as put in by stock-up,
 * lines tagged "LowTurnover" are skipped, and put-in uses the line's pack quantity.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate.CalculatorLpnGroup
{
    /// <summary>
    /// 同作业类型按箱或散件拣货转库至周转箱/周转筐(按件入库261)
    /// </summary>
    public class CalculatorCaseAndPieceGroup : CalculatorLpnCaseInPieceLocGroup
    {
        public CalculatorCaseAndPieceGroup(IWmsWorkContext unity):base(unity)
        {
        }

        protected override PalletArrange GeneratePalletArrange(string pkLogical)
        {
            PalletArrange p = base.GeneratePalletArrange(pkLogical);
            p.IsPutInByStockup = true;
            return p;
        }

        protected override bool IsCurrentGroup(shipping_stockup_detail detail)
        {
            // The low-turnover SKU decorator sets this tag, so those lines stay out of this group;
            // a null SSD_UDF1 counts as in the group.
            return detail.SSD_UDF1 != "LowTurnover";
        }

        /// <summary>
        /// A null PACK_QTY falls back to 1.
        /// </summary>
        protected override decimal PackQtyPutIn(shipping_stockup_detail stockup)
        {
            //箱转库和散件转库
            return stockup.PACK_QTY == null ? 1 : stockup.PACK_QTY.Value;
        }
    }
}
