/*
 * Recomputes the volume of listed containers from their detail rows. NewInstance is the only way
 * to build one and binds a task to it; CalThradHandle applies that task's context, picks a work
 * context, updates each container and commits once.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.DTO.Customization.Sony
{
    /// <summary>Recomputes the volume (材积) of shipping containers from their lines, in the warehouse of a task.</summary>
    public class ShippingContainersByContainerBusiness
    {
        private readonly TaskContextWithWh task;

        private ShippingContainersByContainerBusiness(TaskContextWithWh task)
        {
            this.task = task;
        }

        public static ShippingContainersByContainerBusiness NewInstance(TaskContextWithWh task)
        {
            return new ShippingContainersByContainerBusiness(task);
        }

        /// <summary>Sets each container's TOTAL_VOLUME to the sum of its lines' TOTAL_VOLUME and saves it.</summary>
        public void CalThradHandle(List<ShippingContainer> containers)
        {
            task.SetTaskContext();
            var unity = global::Quantum.Framework.QuantumContexts.Context.CurrentWorkContext ?? task.Unity;
            var repo = unity.Resolve<CrudRepositoryBase>();
            // A null list counts as empty, blank IDs are dropped and duplicates collapse: IDs A,
            // A, empty and B give two updates, A and B. Commit still runs when nothing is updated.
            foreach (var id in (containers ?? new List<ShippingContainer>()).Select(n => n.SHIPPING_CONTAINER_ID).Where(n => !string.IsNullOrEmpty(n)).Distinct())
            {
                var container = repo.Get<shipping_container>(n => n.SHIPPING_CONTAINER_ID == id);
                if (container == null)
                {
                    continue;
                }
                // Overwrites the stored total rather than adding to it: detail volumes 1.2 and 0.8
                // give 2.0.
                container.TOTAL_VOLUME = repo.GetQueryableByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == id).Sum(n => n.TOTAL_VOLUME);
                repo.Update(container);
            }
            unity.Resolve<UnitOfWork<scmwmsContext>>().Commit();
        }
    }
}
