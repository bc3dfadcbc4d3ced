using Quantum.Framework;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.AssignShippingPortLoc.Dimension
{
    /// <summary>
    /// 维度工厂
    /// </summary>
    public class DimensionFactory
    {
        /// <summary>
        /// 容器
        /// </summary>
        /// <param name="unity"></param>
        public DimensionFactory(IWmsWorkContext unity)
        {
            // Only stores the work context; this factory has no members that use it.
            this.unity = unity;
        }

        /// <summary>
        /// 工作区
        /// </summary>
        private IWmsWorkContext unity;
    }
}
