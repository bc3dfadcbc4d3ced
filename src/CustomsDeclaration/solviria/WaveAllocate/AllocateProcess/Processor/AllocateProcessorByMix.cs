/*
 * Splits a wave's order lines by a customer setting and sends each group to one of two processors,
 * then merges both result dictionaries. Lines of customers whose SHIPPING_LOT_KINDS_QTY is set and
 * nonzero go to the lot-limit processor, and the rest go to the quantity processor. Both get the
 * same ProductDateInvData, and the lot-limit group runs first, so the quantity group only sees the
 * stock that group left.
 */
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.Outbound.Wave;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Processor
{
    public class AllocateProcessorByMix : IAllocateProcessor
    {
        private AllocateProcessorByLotLimit allocateProcessorByLotLimit;
        private AllocateProcessorByQty allocateProcessorByQty;
        private CacheParterData parterData;

        public AllocateProcessorByMix(AllocateProcessorByLotLimit allocateProcessorByLotLimit, AllocateProcessorByQty allocateProcessorByQty, CacheParterData parterData)
        {
            this.allocateProcessorByLotLimit = allocateProcessorByLotLimit;
            this.allocateProcessorByQty = allocateProcessorByQty;
            this.parterData = parterData;
        }

        public Dictionary<WaveOrderDistributeInfo, AllocateProcessResult> CalcAllocateDatas(string skuId, ProductDateInvData skuProductDateInv, List<WaveOrderDistributeInfo> data)
        {
            // GetValueOrDefault turns a null setting into 0, so key true means no lot-kind limit;
            // a customer with 3 lands under false.
            var customerDatas = data.GroupBy(n => parterData.GetCustomer(n.CUSTOMER_ID).SHIPPING_LOT_KINDS_QTY.GetValueOrDefault() == 0).ToDictionary(n => n.Key, n => n.ToList());

            Dictionary<WaveOrderDistributeInfo, AllocateProcessResult> result = null;
            Dictionary<WaveOrderDistributeInfo, AllocateProcessResult> resultA = null;
            Dictionary<WaveOrderDistributeInfo, AllocateProcessResult> resultB = null;

            if (customerDatas.ContainsKey(false))
            {
                resultA = allocateProcessorByLotLimit.CalcAllocateDatas(skuId, skuProductDateInv, customerDatas[false]);
            }
            if (customerDatas.ContainsKey(true))
            {
                resultB = allocateProcessorByQty.CalcAllocateDatas(skuId, skuProductDateInv, customerDatas[true]);
            }

            // With one group missing, the other group's result is returned as is; with empty data
            // neither processor runs and null is returned.
            if (resultA == null || resultB == null)
                result = resultA ?? resultB;
            else
            {
                result = resultA;
                foreach (var kv in resultB)
                {
                    // resultA is filled in place and returned; Add throws if a key is already
                    // present.
                    result.Add(kv.Key, kv.Value);
                }
            }

            return result;
        }
    }
}
