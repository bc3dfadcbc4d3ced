using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.CustomsDeclaration.QUALADOR
{
    /// <summary>
    /// Creates the count step of a count detail type (FST first count, REC recount) for a count order.
    /// </summary>
    public class InvCountProcessFactory
    {
        public static IInvCountProcess Build(IWmsWorkContext unity, string invCountId, string invCountType)
        {
            InvCountProcess process = invCountType switch
            {
                "FST" => unity.Resolve<FstInvCountProcess>(),
                "REC" => unity.Resolve<RecInvCountProcess>(),
                _ => throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"不支持的盘点类型:{invCountType}")
            };
            process.Register(invCountId);
            return process;
        }
    }
}
