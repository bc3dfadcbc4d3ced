namespace SCM.WMS7.Service.Common.Subscriber.EntryFieldModify
{
    /// <summary>
    /// 实体修改属性编码通用接口
    /// </summary>
    public interface IEntityModify
    {
        /// <summary>
        /// 是否应当处理
        /// </summary>
        bool IsValid(object entry);

        /// <summary>
        /// 处理
        /// </summary>
        void Process(object entry);
    }
}
