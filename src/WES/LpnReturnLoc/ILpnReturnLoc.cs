using SCM.WMS7.DTO.Enum;
using System;

namespace SCM.WMS7.Service.WES.LpnReturnLoc
{
    /// <summary>
    /// 标签退货location处理器
    ///
    /// 标签退到原点和拣货区做成了xml配置
    /// </summary>
    public interface ILpnReturnLoc
    {
        /// <summary>
        /// 标签退货处理类型
        /// </summary>
        LpnReturnLocType Type { get; }

        /// <summary>
        /// 是否有任务
        /// </summary>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        bool HasTask(string lpnId);

        /// <summary>
        /// 退货类型
        /// </summary>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        string ReturnLoc(string lpnId);

        /// <summary>
        /// Sets the options that the return handling reads.
        /// </summary>
        void SetOptions(LpnReturnLocOptions options);

        /// <summary>
        /// Sends the device task for the return and returns a string result.
        /// </summary>
        string SendDeviceTask();
    }
}
