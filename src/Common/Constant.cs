namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 常量类
    /// </summary>
    public sealed class Constant
    {
        /// <summary>
        /// WMS系统名称
        /// </summary>
        public const string SYS_NAME = "WMS";
    }
}
