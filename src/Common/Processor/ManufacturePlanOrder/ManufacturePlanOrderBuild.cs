using System;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.ManufacturePlanOrder
{
    /// <summary>
    /// Builds the order maker of a manufacture plan.
    /// </summary>
    public class ManufacturePlanOrderBuild
    {
        /// <summary>
        /// The maker for the type of the plan's requirement (MANUFACTURE_REQUIRED_TYPE_SC names it:
        /// "Outbound" gives ManufacturePlanOutboundOrder, as ManufactureRequiredOrderType.Outbound),
        /// set up on the plan; null when the requirement or a maker for its type is missing.
        /// </summary>
        public static IManufacturePlanOrder CreateManufacturePlanOrder(IWmsWorkContext unity, manufacture_plan plan)
        {
            var requirement = unity.Resolve<CrudRepositoryBase>().GetByID<manufacture_required>(plan.MANUFACTURE_REQUIRED_ID);
            if (string.IsNullOrEmpty(requirement?.MANUFACTURE_REQUIRED_TYPE_SC))
            {
                return null;
            }
            var type = typeof(ManufacturePlanOrderBuild).Assembly.GetType(
                $"{typeof(ManufacturePlanOrderBuild).Namespace}.ManufacturePlan{requirement.MANUFACTURE_REQUIRED_TYPE_SC}Order", false, true);
            if (type == null || type.IsAbstract || !typeof(ManufacturePlanOrderAbstract).IsAssignableFrom(type))
            {
                return null;
            }
            var order = (ManufacturePlanOrderAbstract)Activator.CreateInstance(type);
            order.Init(unity, plan);
            return order;
        }
    }
}
