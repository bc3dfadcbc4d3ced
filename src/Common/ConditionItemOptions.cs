namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 条件项选项
    /// </summary>
    public enum ConditionItemOptions
    {
        /// <summary>
        /// 正常添加
        /// </summary>
        Normal,
        /// <summary>
        /// 不添加空值
        /// </summary>
        DoNotAddEmptyValue,
        /// <summary>
        /// 不添加null值
        /// </summary>
        DoNotAddNullValue,
        /// <summary>
        /// 不添加空值或null
        /// </summary>
        DoNotAddEmptyOrNullValue
    }
}
