/*
 * Carries the two inputs that matchers and events read: the work context used to resolve services,
 * and the device task being processed.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Query;
using System;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskEvent
{
    public class EventArgs
    {
        public IWmsWorkContext UnityContainer { get; set; }

        /// <summary>
        /// 当前任务信息
        /// </summary>
        public DeviceInterActiveTaskQueryDTO Task { get; set; }
    }
}
