using SCM.WMS7.Service.Common.OrderDetailCalcDistributedQty;
namespace SCM.WMS7.Service.Outbound.Wave
{
    /// <summary>
    /// 波次中间采样数据工厂
    /// </summary>
    public interface IWaveGenerateProcessDataFactory
    {
        /// <summary>
        /// 创建 波次 中间采样数据
        /// </summary>
        /// <param name="type">创建依赖类型</param>
        /// <param name="distributedQtyType">判断是否已经计算 获取值方式不同</param>
        /// <returns></returns>
        IWaveGenerateProcessData Create(WaveGenerateProcessDataType type,OrderDetailDistributedQtyType distributedQtyType);
    }
}
