namespace SCM.WMS7.Service.ExecuteSql
{
    /// <summary>
    /// 方言处理接口，用于拼接SQL语句
    /// </summary>
    public interface ISqlDialect
    {
        /// <summary>
        /// 设置该字段为时间类型
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        string GetDateValue(string val);
    }
}
