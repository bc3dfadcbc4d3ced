using System;
using System.ComponentModel;
using Quantum.Framework.Core.NetCore;
using SCM.Contract.WMS7.IService.CustomsDeclaration;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 报关服务 - 自定义返回值描述信息常量集合
    /// </summary>
    public sealed class ZenbeLorOperationDesc
    {
        #region 门户操作描述信息

        /// <summary>
        /// 更新车牌号
        /// </summary>
        [Description("更新车牌号")]
        public const String UpdateLicenseNo = "ZenbeLor_UpdateLicenseNo";

        /// <summary>
        /// 确认备货
        /// </summary>
        [Description("确认备货")]
        public const String ExecStockupLock = "ZenbeLor_ExecStockupLock";

        #endregion 门户操作描述信息
    }
}
