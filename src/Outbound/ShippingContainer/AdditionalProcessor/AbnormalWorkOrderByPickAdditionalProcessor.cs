/*
 * Passes wave pick task quantities into the inherited abnormal work order processing. A provider
 * set through SetProcessDataProvider supplies task details with their quantities. Exceute totals
 * these per PICK_ID, hands the totals to the base class through SetProcessData and then runs the
 * base logic.
 */
using SCM.WMS7.DTO.Response;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using System.Linq;

namespace SCM.WMS7.Service.Outbound.ShippingContainer.AdditionalProcessor
{
    /// <summary>
    /// 波次拣货任务时触发异常单 更新进去的数量
    /// </summary>
    public class AbnormalWorkOrderByPickAdditionalProcessor : Common.Processor.AdditionalProcess.AbnormalWorkOrderByPickAdditionalProcessor , IHasWaveTaskProcessDataProvider
    {
        /// <summary>
        /// 拣货任务数据
        /// </summary>
        private IWaveTaskProcessDataProvider provider;

        /// <summary>
        /// 构建
        /// </summary>
        /// <param name="abnormalWorkOrderService"></param>
        /// <param name="ownerInfo"></param>
        /// <param name="relatedData"></param>
        public AbnormalWorkOrderByPickAdditionalProcessor(IService.IAbnormalWorkOrderService abnormalWorkOrderService, CacheOwnerInfo ownerInfo, CacheShippingOrderRelatedData relatedData) : base(abnormalWorkOrderService, ownerInfo , relatedData)
        {
        }

        /// <summary>
        /// 设置拣货任务数据处理
        /// </summary>
        /// <param name="provider"></param>
        public void SetProcessDataProvider(IWaveTaskProcessDataProvider provider)
        {
            this.provider = provider;
        }

        /// <inheritdoc />
        public override void Exceute()
        {
            // With no provider there is no task data, so nothing runs, not even the base Exceute.
            if (provider == null)
            {
                return;
            }
            // Several task details can share one PICK_ID, so their values are summed. For example,
            // details of 3 and 2 under one pick give a single entry of 5.
            var pickData = provider.Data.GroupBy(n => n.Key.PICK_ID).ToDictionary(n => n.Key, n => n.Sum(m => m.Value));
            SetProcessData(pickData);
            base.Exceute();
        }
    }
}
