using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    /// <summary>
    /// 生成发运单明细数据处理
    /// </summary>
    public interface IGenerateShippingPickDetailProcess
    {
        /// <summary>
        /// 备货单发运单明细编辑数据
        /// </summary>
        Dictionary<shipping_pick_detail, decimal> GetProcessData();

        /// <summary>
        /// The picks of GetProcessData (only the given pick ids when any are given), grouped by order line.
        /// </summary>
        IEnumerable<IGrouping<decimal, shipping_pick_detail>> FillPick(string[] pickIds)
        {
            return GetProcessData().Keys.Where(n => pickIds == null || pickIds.Length == 0 || pickIds.Contains(n.PICK_ID)).GroupBy(n => n.ORDER_LINE_ID.GetValueOrDefault());
        }

        /// <summary>
        /// The shipping pick data (pick -> quantity) of the order lines of the batch's next part.
        /// </summary>
        Dictionary<shipping_pick_detail, decimal> GenerateShippingPickDetail(BatchProcess<decimal> lineBatch)
        {
            var lineIds = lineBatch.GetProcessData();
            return GetProcessData().Where(n => lineIds.Contains(n.Key.ORDER_LINE_ID.GetValueOrDefault())).ToDictionary(n => n.Key, n => n.Value);
        }
    }
}
