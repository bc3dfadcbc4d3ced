/*
 * One parameterless, void Process call, so implementations get their input some other way.
 */
namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Strategy
{
    /// <summary>
    /// 预后处理策略
    /// </summary>
    public interface IPostStrategy
    {
        void Process();
    }
}
