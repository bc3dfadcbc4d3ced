using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Timeliness
{
    /// <summary>
    /// 时效计算工厂类
    /// </summary>
    public class TimelinessFactory : ITimelinessFactory
    {
        private IWmsWorkContext context;
        /// <summary>
        /// Holds the work context only; no calculator is built here.
        /// </summary>
        public TimelinessFactory(IWmsWorkContext context)
        {
            this.context = context;
        }
    }
}
