using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.OrderDetailCalcDistributedQty;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.Wave
{
    /// <summary>
    /// 生成 波次 中间数据内容对象 主要的功能是 用于验证 生成波次单数据时是否满足已选择的 单据生成
    /// </summary>
    public interface IWaveGenerateProcessData
    {
        /// <summary>
        /// 设置 数量分配 计算对象
        /// </summary>
        /// <param name="calcDistributedQty"></param>
        void SetCalcDistributedQty(IOrderDetailCalcDistributedQty calcDistributedQty);

        /// <summary>
        /// Call SetCalcDistributedQty first, because the quantities come from that object.
        /// </summary>
        List<WaveOrderDistributeInfo> Generate(List<v_shipping_detail_list> vdetails);
    }
}
