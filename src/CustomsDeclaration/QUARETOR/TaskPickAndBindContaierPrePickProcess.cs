/*
 * Prepares a container for picking a task's shipping order. Init points the container service, the
 * task's shipping container service and the order cache at the given task, order and LPN. Exceute
 * then checks the match and pick state, creates the shipping container when the order has none
 * yet, and starts the pick, so Init must come first.
 */
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.CustomsDeclaration.QUARETOR.ShippingContainerService;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    public class TaskPickAndBindContaierPrePickProcess : ICommandProcessor
    {
        protected CustomizedContainerService containerService;
        protected TaskOrderShippingContainerService shippingContainerService;
        protected CacheShippingOrderRelatedData relatedData;
        public TaskPickAndBindContaierPrePickProcess(CacheShippingOrderRelatedData relatedData, 
            CustomizedContainerService containerService, TaskOrderShippingContainerService shippingContainerService)
        {
            this.relatedData = relatedData;
            this.containerService = containerService;
            this.shippingContainerService = shippingContainerService;
        }
        public void Init(string taskId, string shippingOrderId, string lpnId)
        {
            this.containerService.Init(lpnId);
            this.shippingContainerService.Init(taskId, shippingOrderId, lpnId, false);
            // Registering here is what makes GetOrder in Exceute return this order.
            relatedData.Register(shippingOrderId);
        }

        /// <summary>
        /// Virtual so that a subclass can run its own checks before calling this sequence.
        /// </summary>
        public virtual void Exceute()
        {
            this.shippingContainerService.CheckMatch();
            
            this.shippingContainerService.CheckCanPick();
            // Creation happens only when no shipping container order exists yet and the order is
            // found, and the container must pass the empty-load check first.
            if(this.shippingContainerService.Order == null && relatedData.GetOrder() != null)
            {
                this.containerService.CheckEmptyLoadInTheWarehouse();
                this.shippingContainerService.Create(null);
            }
            this.containerService.BeginPick();
        }
    }
}
