/*
 * Checks a store's case-distribution request before it is carried out, and supplies the container
 * the goods go into. Init records the customer, case id and requested quantities. Exceute loads
 * the pick rows named in the request and throws a BusinessException when none are found or when a
 * requested quantity exceeds the allocated total of its rows. GetContainerId reuses the customer's
 * container at STATUS 10 or, when there is none, creates one in RF pick mode through the container
 * service. It fails when the customer does not exist.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Quantum.Framework.Core.Model.SystemEntities;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.CustomsDeclaration.CFB;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.CustomsDeclaration.CFB.Factory;
using SCM.WMS7.Service.CustomsDeclaration.CFB.Strategy.Processor;
using SCM.WMS7.Service.CustomsDeclaration.CFB.Strategy.Processor.PrePickProcess;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Common.WMS7.DTO.InternalTransfer;
using Common.WMS.Service.Model.SystemEntities.v_cfb_all_label_case_pick;
using SCM.WMS7.DTO.Core;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.CFB
{
    public partial class DistributionPickPrePickProcess
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public DistributionPickPrePickProcess(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this.unity = unity;
            this.repo = repo;
            this.shippingContainerService = unity.Resolve<IShippingContainerService>();
        }
        private CacheShippingOrderRelatedData relatedData;
        private IShippingContainerService shippingContainerService;


        #region 背景信息
        private string labelId;
        label label;
        private shipping_container shippingContainer;
        List<v_shipping_pick_list> pickDetails;
        private string customerId;
        private string caseId;
        private string shippingContainerId;
        #endregion
        List<CFBCasePickDTO> pickInfos;

    

        public void Init(string customerId,string caseId,List<CFBCasePickDTO> pickInfos)
        {
            this.customerId = customerId;
            this.caseId = caseId;
            this.pickInfos = pickInfos;
        }


        public virtual void Exceute()
        {
            SetRelationData();
            Validation();
        }

        /// <summary>
        /// Uses only customerId from Init, so it does not depend on Exceute having run; the id is
        /// also kept in the shippingContainerId field.
        /// </summary>
        public string GetContainerId()
        {
            var shippingContainer = GetShippingContainer();
            if (shippingContainer == null)
            {
                // Customer runs a fresh repository query on every access, so this check and the
                // two property reads below each query the customer again.
                if (Customer == null)
                {
                    throw new BusinessException("门店" + customerId + "不存在");
                }
                var containerEditDTO = new ShippingContainerEditDTO
                {
                    CUSTOMER_ID = Customer?.CUSTOMER_ID,
                    CUSTOMER_NAME = Customer?.CUSTOMER_NAME,
                    CONTAINER_CREATION_MODE = ShippingContainerCreateMode.RFPick,
                    PICK_MODE = ShippingContainerPickMode.RFPick
                };
                shippingContainerId = shippingContainerService.Create(containerEditDTO,false,true);
            }
            else
            {
                shippingContainerId = shippingContainer.SHIPPING_CONTAINER_ID;
            }

            return shippingContainerId;
        }
        private void SetRelationData()
        {
            SetPickDetail();
        }

        private void Validation()
        {
            CheckPickDetail();
            CheckPickQty();
        }


        private customer Customer
        {
            // Returns null when no customer row has this id, which GetContainerId turns into an
            // error.
            get { return repo.Get<customer>(a=>a.CUSTOMER_ID == customerId); }
        }

        private shipping_container GetShippingContainer()
        {
            // Only a container still at status 10 for this customer is reused; any other status
            // leads to a new container.
            return repo.Get<shipping_container>(a =>a.CUSTOMER_ID == customerId && a.STATUS == 10);
        }


        private void CheckPickDetail()
        {
            // Both a null list and an empty list count as nothing to distribute.
            if (pickDetails == null || !pickDetails.Any())
            {
                throw new BusinessException("未查询到待分货的明细"); 
            }
        }

        /// <summary>
        /// 检查是否可以分货
        /// </summary>
        private void CheckPickQty()
        {
            foreach (var pickInfo in pickInfos)
            {
                // Example: a request of 12 over rows allocated 5 and 6 sums to 11 and is rejected.
                // When no rows match, the sum is 0, so any positive quantity fails.
                var qty = pickDetails.Where(a => pickInfo.PICK_IDS.Contains(a.PICK_ID)).Sum(a => a.ALLOCATED_QTY);
                if (pickInfo.QTY > qty)
                {
                    throw new BusinessException("输入数量不能超过待分货量");
                }
            }
        }

    
  
        /// <summary>
        /// The store's pick lines named in the request that still hold an allocated quantity.
        /// </summary>
        private void SetPickDetail()
        {
            // Requests without pick ids add nothing here, and ids shared by several requests are
            // queried once.
            var pickIds = pickInfos.Where(a => a.PICK_IDS != null).SelectMany(a => a.PICK_IDS).Distinct().ToList();
            pickDetails = repo.GetByQuery<v_shipping_pick_list>(a => pickIds.Contains(a.PICK_ID) && a.CUSTOMER_ID == customerId && a.ALLOCATED_QTY > 0);
        }
    }

}
