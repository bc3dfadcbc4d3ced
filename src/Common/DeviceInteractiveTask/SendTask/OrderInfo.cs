/*
 * Carries the order identifiers and port locations a task builder reads from its master record;
 * UdfTask fills only OrderId and ExternalOrderId, and GenerateTask copies ExternalOrderId onto the
 * task.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask
{
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.Log;
    using Quantum.FrameWorkCore.Reflection;
    using Quantum.FrameWorkCore.Tools.ToolsEx;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common.Cache;
    using SCM.WMS7.Service.Common.EFEx;
    using SCM.WMS7.Service.Common.Processor;
    using SCM.WMS7.Service.Common.Processor.DataDefaultProcessor;
    using SCM.WMS7.Service.Common.Processor.TaskFitThresholdProcessor;
    using SCM.WMS7.Service.IService;
    using SCM.WMS7.Service.mqseviceAccess;
    using SCM.WMS7.Service.Tools;

    public class OrderInfo
    {
        public string OrderId { get; set; }

        /// <summary>
        /// Copied as is onto the task's EXTERNAL_ORDER_ID, so null here stays null there, unlike
        /// the order ID, which GenerateTask turns into an empty string.
        /// </summary>
        public string ExternalOrderId { get; set; }

        public string WaveId { get; set; }

        public string ShippingPortLoc { get; set; }

        public string PutawayPortLoc { get; set; }
    }
}
