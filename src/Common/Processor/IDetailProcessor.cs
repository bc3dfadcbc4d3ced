/*
 * Pairs a parameterless execute step with a parameterless cancel step.
 */
namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 职责连上执行器中使用到的业务执行器，可以进行回退
    /// </summary>
    public interface IDetailProcessor
    {
        void Exceute();
        void Cancel();
    }
}
