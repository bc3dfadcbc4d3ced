namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.AdditionProcessor.LpnProcessor
{
    /// <summary>
    /// LPN处理器
    /// </summary>
    public interface IDeviceLpnProcessor
    {
        /// <summary>
        /// 开始
        /// </summary>    
        void Start(Model.Models.device_interactive_task task, string lpnId);

        /// <summary>
        /// 完成
        /// </summary>    
        void Complete(Model.Models.device_interactive_task task, string lpnId);

        /// <summary>
        /// 取消
        /// </summary>    
        void Cancel(Model.Models.device_interactive_task task, string lpnId);
    }
}
