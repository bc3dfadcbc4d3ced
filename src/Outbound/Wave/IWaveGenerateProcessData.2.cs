using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.OrderDetailCalcDistributedQty;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.Wave
{
    /// <summary>
    /// 波次单生成处理数据
    /// </summary>
    public interface IWaveGenerateProcessData
    {
        /// <summary>
        /// 设置分配比例
        /// </summary>
        void SetCalcDistributedQty(IOrderDetailCalcDistributedQty calcDistributedQty);

        /// <summary>
        /// 生成处理数据
        /// </summary>
        List<WaveOrderDistributeInfo> Generate(List<v_shipping_detail_list> vdetails);
    }
}
