using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.AssignShippingPortLoc.Strategy
{
    /// <summary>
    /// 策略基类
    /// </summary>
    public abstract class StrategyBase
    {
        /// <summary>
        /// 容器
        /// </summary>
        /// <param name="unity"></param>
        public StrategyBase(IWmsWorkContext unity)
        {
            // The work context is kept for subclasses; nothing here uses it directly.
            this.unity = unity;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(device_interactive_task task, exit_assign_rule_detail ruleDetail)
        {
            // Init must run before GetShippingPortLoc, since task and ruleDetail stay null until
            // it does.
            this.task = task;
            this.ruleDetail = ruleDetail;
        }

        /// <summary>
        /// 工作区
        /// </summary>
        protected IWmsWorkContext unity;

        /// <summary>
        /// 任务
        /// </summary>
        protected device_interactive_task task;

        /// <summary>
        /// 规则明细
        /// </summary>
        protected exit_assign_rule_detail ruleDetail;

        /// <summary>
        /// 获取出货暂存位
        /// </summary>
        /// <returns></returns>
        public abstract string GetShippingPortLoc();
    }
}
