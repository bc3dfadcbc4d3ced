/*
 * Runs after automatic shipping completes. It groups the shipped history rows that carry an LPN by
 * location, and for each location it deducts the shipped quantity per LPN from the label service's
 * stock and clears the location mark once the location is empty. SetLocLabelProcessService must be
 * called first, and that service's SetLocs must already have loaded these locations.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.DRADERA.Outbound
{
    using SCM.WMS7.Service.Common.Processor;
    using System.Collections.Generic;
    using System.Linq;
    using Quantum.FrameWorkCore.EFEx;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;

    /// <summary>
    /// 自动出库订单完成的补充操作
    /// </summary>
    public class AutoShippingAddtionalProcess : IDataProcessor<shipping_detail_history>
    {
        private LocLabelProcessService _locLabelProcessService;
        public AutoShippingAddtionalProcess()
        {
        }

        public void SetLocLabelProcessService(LocLabelProcessService locLabelProcessService)
        {
            this._locLabelProcessService = locLabelProcessService;
        }

        public void Exceute(List<shipping_detail_history> data)
        {
            // Rows without an LPN are skipped because deductions are matched by LPN_ID.
            foreach (var item in data.Where(x => !x.LPN_ID.CheckIsNull()).GroupBy(x => x.LOC))
            {
                this._locLabelProcessService.Register(item.Key);
                // SHIPPED_QTY is summed per LPN, so two rows of 3 and 5 for one LPN deduct 8 in a
                // single pass.
                this._locLabelProcessService.ProcessData(item.GroupBy(x => x.LPN_ID).ToDictionary(x => x.Key, y => y.Sum(z => z.SHIPPED_QTY).Value));
                this._locLabelProcessService.ClearLocUdf();
            }
        }
    }
}
