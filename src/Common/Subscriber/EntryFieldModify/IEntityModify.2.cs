namespace SCM.WMS7.Service.Common.Subscriber.EntryFieldModify
{
    /// <summary>
    /// Both methods take object, so implementers must check or cast the entry type themselves.
    /// </summary>
    public interface IEntityModify
    {
        /// <summary>
        /// 是否生效
        /// </summary>
        bool IsValid(object entry);

        /// <summary>
        /// 处理对象
        /// </summary>
        void Process(object entry);
    }
}
