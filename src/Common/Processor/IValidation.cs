namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 验证接口
    /// </summary>
    public interface IValidation
    {
        /// <summary>
        /// Validates an untyped value; the typed variant lets callers move to a concrete type
        /// gradually.
        /// </summary>
        void Valid(object data = null);
    }

    /// <summary>
    /// 具体类型限定的验证接口（用于渐变的从object 类型方式替换到具体类型的验证，类似的还有其他各类处理器）
    /// </summary>
    public interface IValidation<T> : IValidation
    {
        /// <summary>
        /// Typed overload of the untyped validation method for the same data.
        /// </summary>
        void Valid(T data);
    }
}
