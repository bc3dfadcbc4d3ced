/*
 * Builds the wave data generator for a grouping type: order, SKU, customer or order detail. It
 * then attaches the distributed-quantity calculator that distributedQtyFactory creates for the
 * given type, so each generator returned from the four handled types already has its calculator
 * when Generate is called.
 */
using SCM.WMS7.Service.Common.OrderDetailCalcDistributedQty;
using SCM.WMS7.Service.Outbound.Wave;

namespace SCM.WMS7.Service.Common.WaveGenerateProcessData
{
    public class WaveGenerateProcessDataFactory : IWaveGenerateProcessDataFactory
    {
        IOrderDetailCalcDistributedQtyFactory distributedQtyFactory;
        public WaveGenerateProcessDataFactory(IOrderDetailCalcDistributedQtyFactory distributedQtyFactory)
        {
            this.distributedQtyFactory = distributedQtyFactory;
        }
        public IWaveGenerateProcessData Create(WaveGenerateProcessDataType type, OrderDetailDistributedQtyType distributedQtyType)
        {
            IWaveGenerateProcessData waveGenerateProcessData = null;
            // Each call creates a new generator instance, so the calculator set on it is not
            // shared between callers.
            switch (type)
            {
                case WaveGenerateProcessDataType.Order:
                    waveGenerateProcessData = new WaveOrderGenerateProcessData();
                    break;
                case WaveGenerateProcessDataType.Sku:
                    waveGenerateProcessData = new WaveSkuGenerateProcessData();
                    break;
                case WaveGenerateProcessDataType.Customer:
                    waveGenerateProcessData = new WaveCustomerGenerateProcessData();
                    break;
                case WaveGenerateProcessDataType.OrderDetail:
                    waveGenerateProcessData = new WaveOrderDetailGenerateProcessData();
                    break;
            }
            // The calculator must be attached here. The grouping generators return an empty list
            // without one, and WaveOrderDetailGenerateProcessData calls it without any check.
            waveGenerateProcessData.SetCalcDistributedQty(distributedQtyFactory.CreateInstance(distributedQtyType));
            return waveGenerateProcessData;
        }
    }
}
