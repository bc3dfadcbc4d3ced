/*
 * Adds no overrides. Validation, order info and AutoMapper detail mapping all come from BaseTask.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.SowingWall
{
    /// <summary>
    /// 交互任务管理类 - 亮灯
    /// </summary>
    public class LightUpTask : BaseTask
    {
        public LightUpTask(IWmsWorkContext unity) : base(unity)
        {
        }
    }
}
