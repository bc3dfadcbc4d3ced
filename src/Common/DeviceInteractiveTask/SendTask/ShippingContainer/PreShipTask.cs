/*
 * Adds no overrides. Validation, order info and pick-based detail mapping for shipping containers
 * all come from BaseTask.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.ShippingContainer
{
    /// <summary>
    /// 交互任务管理类 - 预发货箱
    /// </summary>
    public class PreShipTask : BaseTask
    {
        public PreShipTask(IWmsWorkContext unity) : base(unity)
        {
        }
    }
}
