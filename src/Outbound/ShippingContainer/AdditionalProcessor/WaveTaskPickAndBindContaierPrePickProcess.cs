/*
 * Prepares a wave task pick into a bound container before the pick itself. Init points the wave
 * task order service at the task, shipping order and LPN, and registers that shipping order in the
 * related-data cache. Exceute then either creates a task order or checks the existing one. Init
 * must run first, because Exceute reads what it sets up.
 */
using Quantum.FrameWorkCore.Data;
using SCM.WMS7.DTO.EFEx;
using SCM.WMS7.DTO.Event.PickAddition;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cache.EfficiencyRecord;
using SCM.WMS7.Service.Common.CommandService.Model;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Extension;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Outbound.ShippingContainer.AdditionalProcessor
{
    /// <summary>
    /// 拣货任务和容器绑定拣货
    /// </summary>
    public class WaveTaskPickAndBindContaierPrePickProcess : ICommandProcessor
    {


        /// <summary>
        /// Exposed as protected, together with a virtual Exceute, so derived steps can reuse these
        /// services.
        /// </summary>
        protected WaveTaskOrderService taskOrderService;

        /// <summary>
        /// 关系数据
        /// </summary>
        protected CacheShippingOrderRelatedData relatedData;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="relatedData"></param>
        /// <param name="shippingContainerService"></param>
        public WaveTaskPickAndBindContaierPrePickProcess(CacheShippingOrderRelatedData relatedData, WaveTaskOrderService shippingContainerService)
        {
            this.relatedData = relatedData;
            taskOrderService = shippingContainerService;
        }

        /// <summary>
        /// 初始化使用
        /// </summary>
        /// <param name="taskId">拣货任务ID</param>
        /// <param name="shippingOrderId"></param>
        /// <param name="lpnId">容器号</param>
        public void Init(string taskId, string shippingOrderId, string lpnId)
        {
            taskOrderService.Init(taskId , shippingOrderId , lpnId);

            this.relatedData.Register(shippingOrderId);
        }

        /// <inheritdoc />
        public virtual void Exceute()
        {
            // With no task order yet, one is created only if the registered shipping order is
            // found. Otherwise the step does nothing.
            if (taskOrderService.Order == null)
            {
                //容器绑定情况下 拣货阶段
                if (relatedData.GetOrder() != null)
                {
                    taskOrderService.Create();
                }
            }
            else
            {
                // An existing order is first checked for a match, then for whether it can be
                // picked.
                taskOrderService.CheckMatch();

                taskOrderService.CheckCanPick();
            }
        }
    }
}
