using System.ComponentModel;

namespace SCM.WMS7
{
    /// <summary>
    /// 操作日志
    /// </summary>
    public class MivetroOperationDesc
    {
        #region 入库

        /// <summary>
        /// 生产托盘收货
        /// </summary>
        [Description("生产托盘收货")]
        public const string ProductLpnReceiving = "ProductLpnReceiving";
        #endregion 入库
    }
}
