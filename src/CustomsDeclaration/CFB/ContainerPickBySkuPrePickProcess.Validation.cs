/*
 * Checks a by-SKU pick request before it is carried out, and can create the target store
 * container. Init stores the label, customer, container choice and quantity. Exceute first loads
 * the label, container and open pick list rows, then validates them in order, throwing a
 * BusinessException on the first failure. CreateShippingContainer returns the container id to use,
 * creating a new one when asked to.
 */
using Quantum.Applications.DordeZo;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.CFB
{
    public partial class ContainerPickBySkuPrePickProcess
    {

        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private CacheShippingOrderRelatedData relatedData;
        private IShippingContainerService shippingContainerService;
        private string labelId;
        private label label;
        private shipping_container shippingContainer;
        private List<v_shipping_pick_list> pickDetails;
        /// <summary>
        /// Each access runs a new repository query; CreateShippingContainer reads it up to three
        /// times.
        /// </summary>
        private customer Customer
        {
            get { return repo.Get<customer>(a => a.CUSTOMER_ID == this.customerId); }
        }

        private string customerId;

        /// <summary>
        /// When true, the container checks are skipped and CreateShippingContainer makes a new
        /// container instead of using shippingContainerId.
        /// </summary>
        private bool isCreateContainer;
        private string shippingContainerId;
        public ContainerPickBySkuPrePickProcess(IWmsWorkContext unity, CrudRepositoryBase repo, CacheShippingOrderRelatedData relatedData)
        {
            this.unity = unity;
            this.repo = repo;
            this.relatedData = relatedData;
            this.shippingContainerService = unity.Resolve<IShippingContainerService>();
        }

        public void Init(string labelId, string customerId, bool isCreateContainer, string shippingContainerId, decimal pickedQty)
        {
            this.labelId = labelId;
            this.customerId = customerId;
            this.isCreateContainer = isCreateContainer;
            this.shippingContainerId = shippingContainerId;
            this.pickedQty = pickedQty;
        }

        public virtual void Exceute()
        {
            // Loading must come before Validation, since every check reads the loaded fields.
            SetRelationData();
            Validation();
        }
        public string CreateShippingContainer()
        {
            // Without creation, the id given to Init is returned unchanged.
            if (this.isCreateContainer)
            {
                if (this.Customer == null)
                {
                    throw new BusinessException("门店" + this.customerId + "不存在");
                }
                var createDto = new ShippingContainerEditDTO()
                {
                    CUSTOMER_ID = Customer?.CUSTOMER_ID,
                    CUSTOMER_NAME = Customer?.CUSTOMER_NAME,
                    CONTAINER_CREATION_MODE = ShippingContainerCreateMode.RFPick,
                    PICK_MODE = ShippingContainerPickMode.RFPick,
                };
                // The new id replaces shippingContainerId, so later calls on this instance use the
                // created container.
                this.shippingContainerId = this.shippingContainerService.Create(createDto);
            }
            return this.shippingContainerId;
        }

        private void SetRelationData()
        {
            SetLabel();
            SetShippingContainer();
            SetPickDetail();

        }
        private void Validation()
        {
            CheckLabel();
            CheckShippingContainer();
            CheckPickDetail();
            CheckPickQty();

        }

        private decimal pickedQty;
        private void SetLabel()
        {
            this.label = repo.Get<label>(a => a.LABEL_ID == this.labelId);
        }
        private void SetShippingContainer()
        {
            this.shippingContainer = repo.Get<shipping_container>(a => a.SHIPPING_CONTAINER_ID == this.shippingContainerId);
        }
        private void SetPickDetail()
        {
            // Unlike the generate step, this query is not filtered by SKU, so it covers all open
            // allocations on the label for this customer.
            this.pickDetails = this.repo.GetByQuery<v_shipping_pick_list>(a =>
            a.CUSTOMER_ID == this.customerId && a.TO_LPN_ID == this.labelId && a.ALLOCATED_QTY > 0);
        }

        private void CheckLabel()
        {
            if (this.label == null)
            {
                throw new BusinessException("总拣标签" + this.labelId + "不存在");
            }

        }
        private void CheckShippingContainer()
        {
            if (this.isCreateContainer)
                return;


            if (this.shippingContainer == null)
            {
                throw new BusinessException("门店托盘码" + this.shippingContainerId + "不存在");
            }

            // Only status 10 is accepted; any other status is rejected.
            if (this.shippingContainer.STATUS != 10)
            {
                throw new BusinessException("门店托盘码" + this.shippingContainerId + "不是开放状态");
            }

        }
        private void CheckPickDetail()
        {
            // Runs before CheckPickQty, which sums this list.
            if (this.pickDetails == null || !this.pickDetails.Any())
                throw new BusinessException("未查询到待分货的明细");

        }
        private void CheckPickQty()
        {
            // For example, allocations of 3 and 5 give 8. A pickedQty of 8 passes, while 9 throws.
            var alQty = this.pickDetails.Sum(a => a.ALLOCATED_QTY);
            if (this.pickedQty > alQty)
                throw new BusinessException("输入数量不能超过待拣量");
        }

    }

}
