namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 根据 任何其他实现了这个接口的类, 来额外添加的操作
    /// </summary>
    public interface IAdditionProcessor<ITaskDataProcessor>
    {
        /// <summary>
        /// The type parameter is named ITaskDataProcessor but is a generic parameter, not the
        /// interface of that name.
        /// </summary>
        void Exceute(ITaskDataProcessor processor);
    }
}
