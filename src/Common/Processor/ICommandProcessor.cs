namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 无参数命令处理器
    /// </summary>
    public interface ICommandProcessor
    {
        void Exceute();
    }

    /// <summary>
    /// 单个参数命令处理器
    /// </summary>
    public interface ICommandProcessor<T>
    {
        /// <summary>
        /// Generic variant of Exceute that takes one argument of type T.
        /// </summary>
        void Exceute(T data);
    }

}
