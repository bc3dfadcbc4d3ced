/*
 * Recomputes the gross and net weight of listed containers from their detail rows. NewInstance is
 * the only way to build one and binds a task to it; CalThradHandle applies that task's context,
 * picks a work context, updates each container and commits once at the end.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.DTO.Customization.Sony
{
    /// <summary>Recomputes the weight of shipping containers from their lines, in the warehouse of a task.</summary>
    public class ShippingContainersByWeightBusiness
    {
        private readonly TaskContextWithWh task;

        private ShippingContainersByWeightBusiness(TaskContextWithWh task)
        {
            this.task = task;
        }

        public static ShippingContainersByWeightBusiness NewInstance(TaskContextWithWh task)
        {
            return new ShippingContainersByWeightBusiness(task);
        }

        /// <summary>Sets each container's TOTAL_GROSS_WGT / TOTAL_NET_WGT to the sums of its lines' and saves it.</summary>
        public void CalThradHandle(List<ShippingContainer> containers)
        {
            task.SetTaskContext();
            // Falls back to the task's container only when no work context is current; the
            // repository and the unit of work both come from whichever one is chosen.
            var unity = global::Quantum.Framework.QuantumContexts.Context.CurrentWorkContext ?? task.Unity;
            var repo = unity.Resolve<CrudRepositoryBase>();
            foreach (var id in (containers ?? new List<ShippingContainer>()).Select(n => n.SHIPPING_CONTAINER_ID).Where(n => !string.IsNullOrEmpty(n)).Distinct())
            {
                var container = repo.Get<shipping_container>(n => n.SHIPPING_CONTAINER_ID == id);
                if (container == null)
                {
                    continue;
                }
                var lines = repo.GetQueryableByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == id);
                // Both sums come from the same filtered query and replace the stored totals: gross
                // 10 and 5 give 15, and net 8 and 4 give 12.
                container.TOTAL_GROSS_WGT = lines.Sum(n => n.TOTAL_GROSS_WGT);
                container.TOTAL_NET_WGT = lines.Sum(n => n.TOTAL_NET_WGT);
                repo.Update(container);
            }
            unity.Resolve<UnitOfWork<scmwmsContext>>().Commit();
        }
    }
}
