/*
 * Finishes sowing of an LPN. It checks the task's shipping container, binds it to a converge
 * location when needed, and marks both the shipping container and the LPN container picked. Init
 * must run first; it prepares the task service for the shipping order and LPN with no task id, and
 * the container service for the LPN. A container that is already picked and bound ends Exceute
 * early, so repeating the call changes nothing.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CustomsDeclaration.QUARETOR.ShippingContainerService;
using SCM.WMS7.Service.IService;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    public class LpnSowingCompletedProcess : ICommandProcessor
    {
        private IShippingContainerServiceNew shippingContainerService;

        private CustomizedContainerService containerService;

        TaskOrderShippingContainerService taskShippingContainerService;

        CrudRepositoryBase repo;

        public LpnSowingCompletedProcess(CustomizedContainerService containerService
            ,IShippingContainerServiceNew shippingContainerService, TaskOrderShippingContainerService taskShippingContainerService,CrudRepositoryBase repo)
        {
            this.repo = repo;
            this.shippingContainerService = shippingContainerService;
            this.containerService = containerService;
            this.taskShippingContainerService = taskShippingContainerService;
        }
        public void Init(string shippingOrderId, string lpnId)
        {
            this.taskShippingContainerService.Init(null, shippingOrderId, lpnId,false);
            this.containerService.Init(lpnId);    
        }

        public void Exceute()
        {
            taskShippingContainerService.CheckExist();
            if (shippingContainerService.IsPicked&&shippingContainerService.IsLocConvergeBinded)
            {
                return;
            }
            taskShippingContainerService.CheckMatch();
            taskShippingContainerService.CheckCanPick();

            // The converge location is derived from data: the first pick id on the container's
            // detail rows, then the first DROP_ID of that pick's detail rows. When either query
            // finds no row, the value is null.
            string containerId = this.shippingContainerService.Order.SHIPPING_CONTAINER_ID;

            string pickId= repo.GetQueryableByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == containerId)
                                 .Select(n => n.PICK_ID).FirstOrDefault();
            
            string locConvergeId = repo.GetQueryableByQuery<shipping_pick_detail>(n => n.PICK_ID == pickId)
                                       .Select(n => n.DROP_ID).FirstOrDefault();

            // Only an unbound container is bound; one already bound but not yet picked goes
            // straight on to Pick.
            if (!shippingContainerService.IsLocConvergeBinded)
            {
                shippingContainerService.BindLocConverge(locConvergeId);
            }

            shippingContainerService.Pick();

            containerService.Picked();
        }

    }
}
