/*
 * Extends IDataProcessor of shipping_pick_detail with a settable map from each pick detail to a
 * decimal, and with a setter for string-to-string split pick ids.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 拣货收货明细包括额外的数据
    /// </summary>
    public interface IPickAdditionProcess : IDataProcessor<shipping_pick_detail>
    {
        /// <summary>
        /// 需要处理的数据
        /// </summary>
        Dictionary<shipping_pick_detail, decimal> Data { get; set; }
        void SetSplitPickedIds(Dictionary<string, string> splitPickIds);
    }
}
