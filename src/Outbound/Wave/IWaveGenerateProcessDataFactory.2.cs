/*
 * Declares a factory that chooses a wave process-data generator by view type (SKU, order, customer
 * or order detail) and by a distribution algorithm type.
 */
using SCM.WMS7.Service.Common.OrderDetailCalcDistributedQty;

namespace SCM.WMS7.Service.Outbound.Wave
{
    public interface IWaveGenerateProcessDataFactory
    {
        /// <summary>
        /// 创建波次生成处理数据
        /// </summary>
        /// <param name="distributedQtyType">波次配货算法</param>
        IWaveGenerateProcessData Create(WaveGenerateProcessDataType type, OrderDetailDistributedQtyType distributedQtyType);
    }
}
