/*
 * Extends the shipping_pick_detail data processor with a settable map from pick rows to decimal
 * values. It also adds a setter for split pick ids, given as a string-to-string dictionary.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public interface IPickAdditionProcess : IDataProcessor<shipping_pick_detail>
    {
        Dictionary<shipping_pick_detail, decimal> Data  { get; set; }

        /// <summary>
        /// 拆分出来的拣货数据Id集
        /// </summary>
        /// <param name="splitPickIds"></param>
        void SetSplitPickedIds(Dictionary<string, string> splitPickIds);
    }
}
