/*
 * Checks a task, its shipping order and an LPN, binds the task's shipping containers to a
 * convergence location, and marks them picked. Init must run before Exceute. It primes the
 * task-order container service with the task, order and LPN, points the customized container
 * service at the LPN, and keeps the location code. Exceute runs the task checks first, then writes
 * the task's UDF onto the location. It then binds and picks each order from the task service, and
 * finally moves each container record with a matching LPN to Picked.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CustomsDeclaration.QUARETOR.ShippingContainerService;
using SCM.WMS7.Service.IService;
using System.Linq;
using static SCM.WMS7.Service.CustomsDeclaration.QUARETOR.CustomizedContainerService;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    public class ContainerBindingLocConvergeAndPickedProcess : ICommandProcessor
    {
        private ILocationConvergeService locConvergeService;
        private IShippingContainerServiceNew shippingContainerService;
        private TaskOrderShippingContainerService taskShippingContainerService;
        private CustomizedContainerService containerService;
        /// <summary>
        /// Set by Init and read only in Exceute, where it goes to the checks, the location service
        /// and every bound order.
        /// </summary>
        private string locConverge;


        public ContainerBindingLocConvergeAndPickedProcess(ILocationConvergeService locConvergeService, CustomizedContainerService containerService, IShippingContainerServiceNew shippingContainerService, TaskOrderShippingContainerService taskShippingContainerService)
        {
            this.locConvergeService = locConvergeService;
            this.shippingContainerService = shippingContainerService;
            this.containerService = containerService;
            this.taskShippingContainerService = taskShippingContainerService;
        }

        public void Init(string taskId, string shippingOrderId, string lpnId, string locConverge)
        {
            taskShippingContainerService.Init(taskId, shippingOrderId, lpnId, false);
            containerService.Init(lpnId);
            this.locConverge = locConverge;
        }

        public void Exceute()
        {
            // All four checks run before any write, so a failing check throws before the location,
            // the orders or the containers are touched.
            taskShippingContainerService.CheckExist();
            taskShippingContainerService.CheckMatch();
            taskShippingContainerService.CheckCanPick();
            taskShippingContainerService.CheckCanBindLocConverge(locConverge);

            locConvergeService.Init(locConverge);
            locConvergeService.ChangeUdf(taskShippingContainerService.BuildLocConvergeUdf());

            var orders = taskShippingContainerService.Orders;
            foreach (var item in orders)
            {
                shippingContainerService.Init(item);
                shippingContainerService.BindLocConverge(locConverge);
                shippingContainerService.Pick();
            }

            // Containers are looked up by the orders' LPN_NO values. An empty order list gives an
            // empty list from Get without a query, so the loop below does nothing.
            var lpnIds = orders.Select(n => n.LPN_NO).ToList();
            var containers = containerService.Get(lpnIds);
            foreach (var item in containers)
            {
                // Re-pointing the shared container service at each loaded record lets Picked check
                // that record's load status (EmptyLoad or Picking) and commit it one container at
                // a time.
                containerService.Init(item);
                containerService.Picked();
            }
        }
    }
}
