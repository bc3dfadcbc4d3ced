namespace SCM.WMS7.Service.Common.ParseTemplate
{
    /// <summary>
    /// 由系统内置公式
    /// </summary>
    public interface ISystemFunction
    {
        /// <summary>
        /// 公式执行后可能会产生数据而不止是内置字符
        /// </summary>
        /// <returns></returns>
        string GetData(); // 比如UUID()可能产生 ： KUBTCP4R2FRZ1LZOD1ULXX8IWGUJVA1X
    }

}
