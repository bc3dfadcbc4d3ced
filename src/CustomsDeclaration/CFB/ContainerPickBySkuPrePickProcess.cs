/*
 * Checks the inputs for picking by SKU into a store container, and can create that container. Init
 * stores the inputs. Exceute loads the label, the container and the pick lines, then validates
 * them, throwing a BusinessException at the first failure. CreateShippingContainer either creates
 * a new RF-pick container for the customer and returns its id, or returns the id given to Init.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.Framework.WebAppkit;
using Quantum.Framework.WebAppkit.Security;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Basic;
using SCM.WMS7.DTO.Query.Default;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Processor.ShippingOrderPick;
using SCM.WMS7.Service.Service;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.CustomsDeclaration.CFB
{
    public partial class ContainerPickBySkuPrePickProcess
    {
        IWmsWorkContext unity;
        CrudRepositoryBase repo;
        CacheShippingOrderRelatedData relatedData;
        IShippingContainerService shippingContainerService;
        string labelId;
        label label;
        shipping_container shippingContainer;
        List<v_shipping_pick_list> pickDetails;
        string customerId;
        bool isCreateContainer;
        string shippingContainerId;
        decimal pickedQty;

        public void Init(string labelId, string customerId, bool isCreateContainer, string shippingContainerId, decimal pickedQty)
        {
            this.labelId = labelId;
            this.customerId = customerId;
            this.isCreateContainer = isCreateContainer;
            this.shippingContainerId = shippingContainerId;
            this.pickedQty = pickedQty;
        }

        /// <summary>
        /// Loading runs before validation because each check reads a field that the loading fills.
        /// </summary>
        public virtual void Exceute()
        {
            SetRelationData();
            Validation();
        }

        /// <summary>
        /// When isCreateContainer is false, no container is created and the id passed to Init is
        /// returned unchanged, even if it is null. A missing customer stops creation with an
        /// exception.
        /// </summary>
        public string CreateShippingContainer()
        {
            if(isCreateContainer)
            {              
                if (Customer == null)
                {
                    throw new BusinessException($"门店{customerId}不存在");
                }
                ShippingContainerEditDTO dto = new ShippingContainerEditDTO
                {
                    CUSTOMER_ID = Customer?.CUSTOMER_ID,
                    CUSTOMER_NAME = Customer?.CUSTOMER_NAME,
                    CONTAINER_CREATION_MODE = ShippingContainerCreateMode.RFPick,
                    PICK_MODE = ShippingContainerPickMode.RFPick
                };
                // The returned id replaces shippingContainerId, so later reads of the field see
                // the new container.
                shippingContainerId = shippingContainerService.Create(dto, false, true, null);
            }
            return shippingContainerId;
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

        /// <summary>
        /// Queries the repository on every access, so CreateShippingContainer reads the customer
        /// again for each use.
        /// </summary>
        private customer Customer => repo.Get<customer>(a => a.CUSTOMER_ID == customerId);

        private void SetLabel()
        {
            label = repo.Get<label>(a => a.LABEL_ID == labelId);
        }

        private void SetShippingContainer()
        {
            shippingContainer = repo.Get<shipping_container>(a => a.SHIPPING_CONTAINER_ID == shippingContainerId);
        }

        private void CheckLabel()
        {
            if(label==null)
            {
                throw new BusinessException($"总拣标签{labelId}不存在");
            }
        }

        /// <summary>
        /// A container that is about to be created is not checked. Otherwise it must exist and have
        /// STATUS 10.
        /// </summary>
        private void CheckShippingContainer()
        {
            if(isCreateContainer)
            {
                return;
            }
            if (shippingContainer == null)
            {
                throw new BusinessException($"门店托盘码{shippingContainerId}不存在");
            }
            if (shippingContainer.STATUS != 10)
            {
                throw new BusinessException($"门店托盘码{shippingContainerId}不是开放状态");
            }
        }

        /// <summary>
        /// Runs before CheckPickQty, so the sum is never taken over a null list.
        /// </summary>
        private void CheckPickDetail()
        {
            if (pickDetails == null||!pickDetails.Any())
            {
                throw new BusinessException("未查询到待分货的明细");
            }
        }

        /// <summary>
        /// The scanned quantity may not exceed the total ALLOCATED_QTY of the loaded lines. Null
        /// allocations are ignored by Sum.
        /// </summary>
        private void CheckPickQty()
        {
            var qty = pickDetails.Sum(a => a.ALLOCATED_QTY);
            if (pickedQty>qty)
            {
                throw new BusinessException("输入数量不能超过待拣量");
            }
        }


    }

}
