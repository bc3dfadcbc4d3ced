namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// Implicit values 0 to 3 follow declaration order, so inserting a member renumbers every later
    /// one.
    /// </summary>
    public enum ConditionItemOptions
    {
        /// <summary>
        /// 正常的处理
        /// </summary>
        Normal,
        /// <summary>
        /// 配置条件操作时，若配置数据表的内容，遇空值则不生成条件
        /// </summary>
        DoNotAddEmptyValue,
        /// <summary>
        /// 配置条件操作时，若配置数据表的内容，遇空值则不生成条件
        /// </summary>
         DoNotAddNullValue,

         /// <summary>
         /// 配置条件操作时，若配置数据表的内容，遇空值则不生成条件
         /// </summary>
        DoNotAddEmptyOrNullValue
    }
}
