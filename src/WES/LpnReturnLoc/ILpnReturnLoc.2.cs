using SCM.WMS7.DTO.Enum;
using System;

namespace SCM.WMS7.Service.WES.LpnReturnLoc
{
    /// <summary>
    /// One implementation per LpnReturnLocType. ReturnLoc only builds the return-to-floor data.
    /// SendDeviceTask is the call that dispatches the device task.
    /// </summary>
    public interface ILpnReturnLoc
    {
        /// <summary>
        /// 设备
        /// </summary>
        LpnReturnLocType Type { get; }

        /// <summary>
        /// 是否拥有返还楼层的任务
        /// </summary>
        /// <returns></returns>
        bool HasTask(string lpnId);

        /// <summary>
        /// 仅生成返还楼层的数据
        /// </summary>
        /// <returns></returns>
        string ReturnLoc(string lpnId);

        /// <summary>
        /// 设置设备的选项
        /// </summary>
        /// <param name="options"></param>
        void SetOptions(LpnReturnLocOptions options);

        /// <summary>
        /// 下发返还楼层的任务
        /// </summary>
        /// <returns></returns>
        string SendDeviceTask();
    }
}
