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
        /// Holds the work context for the calculators it makes.
        /// </summary>
        public TimelinessFactory(IWmsWorkContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// The calculator named by the type (Day, Hour, Workday: class Timeliness + type in this
        /// namespace, ignoring case); null for an unknown type.
        /// </summary>
        public ITimeliness Create(string timelinessCalculateType)
        {
            var type = System.Type.GetType($"{typeof(ITimeliness).Namespace}.Timeliness{timelinessCalculateType}", false, true);
            if (type == null || !typeof(ITimeliness).IsAssignableFrom(type))
            {
                return null;
            }
            return System.Activator.CreateInstance(type) as ITimeliness;
        }
    }
}
