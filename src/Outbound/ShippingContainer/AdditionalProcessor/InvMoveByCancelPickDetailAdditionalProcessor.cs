/*
 * Drives the inherited inventory-move update for cancelled pick details from wave pick task data.
 * A provider set beforehand yields task details and their quantities. Exceute totals these per
 * PICK_ID before the base class runs.
 */
using SCM.WMS7.Service.Common.CommonDataProcess;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using Quantum.Framework;
using System.Linq;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Outbound.ShippingContainer.AdditionalProcessor
{
    /// <summary>
    /// 波次拣货任务时触发取消出库拣货的库存移动数据更新
    /// </summary>
    public class InvMoveByCancelPickDetailAdditionalProcessor : Common.Processor.AdditionalProcess.InvMoveByCancelPickDetailAdditionalProcessor , IHasWaveTaskProcessDataProvider
    {
        /// <summary>
        /// 波次拣货任务数据提供
        /// </summary>
        private IWaveTaskProcessDataProvider provider;

        /// <inheritdoc />
        public InvMoveByCancelPickDetailAdditionalProcessor(Service.Inv.InvMoveServiceNew invMoveService, IWmsWorkContext unity, CacheShippingOrderRelatedData relatedData) : base(invMoveService, unity, relatedData)
        {
        }

        /// <inheritdoc />
        public void SetProcessDataProvider(IWaveTaskProcessDataProvider provider)
        {
            this.provider = provider;
        }

        /// <inheritdoc />
        public override void Exceute()
        {
            if (provider == null)
            {
                // With no provider there is nothing to process, so the base Exceute is skipped as
                // well.
                return;
            }
            // Task detail quantities are summed per PICK_ID. For example, two details of 1 and 4
            // on one pick give 5 for that pick.
            var pickData = provider.Data.GroupBy(n => n.Key.PICK_ID).ToDictionary(n => n.Key, n => n.Sum(m => m.Value));
            SetProcessData(pickData);
            base.Exceute();
        }
    }
}
