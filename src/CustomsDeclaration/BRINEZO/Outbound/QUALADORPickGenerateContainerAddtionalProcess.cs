/*
 * Builds or extends shipping containers from pick details, with one container for each TO_LPN_ID.
 * First, every shipping order whose partner record appears in the cached Parters list must have a
 * non-empty customer ID. Then each TO_LPN_ID group must map to a single customer. The container
 * service is pointed at that ID, and either a new EDI-mode container is created for the customer,
 * or an existing container must already belong to the same customer. The group's picks are then
 * added as container details. Init must run first, because both checks and the customer lookup
 * read its Parters list.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.BRINEZO.Outbound
{
    public class QUALADORPickGenerateContainerAddtionalProcess : IDataProcessor<shipping_pick_detail>
    {
        #region field

        private CacheShippingOrderRelatedData shippingRelatedData;

        private ShippingContainerServiceNew containerService;

        #endregion

        /// <summary>Takes the container service from the container (nothing set it).</summary>
        public QUALADORPickGenerateContainerAddtionalProcess(ShippingContainerServiceNew containerService)
        {
            this.containerService = containerService;
        }

        public void Init(CacheShippingOrderRelatedData shippingRelatedData)
        {
            this.shippingRelatedData = shippingRelatedData;
        }
        public void Exceute(List<shipping_pick_detail> datas)
        {


            // 校验客户ID不能为空
            CheckCustomerEmpty(datas);

            // Grouping by target LPN lets picks from several shipping orders share one container.
            // For example, picks on orders A and B that both go to LPN P1 form one group keyed P1.
            var containerDic = datas.GroupBy(n => n.TO_LPN_ID).ToList();

            foreach (var item in containerDic)
            {
                // 校验同一个托盘不能有多个客户ID
                CheckHasManyCustomer(item.ToList());

                // The customer comes from the first pick's order. CheckHasManyCustomer has already
                // made sure that every order in this group maps to one customer ID.
                var customer = this.shippingRelatedData.Parters
                    .Find(x => x.SHIPPING_ORDER_ID == item.First().SHIPPING_ORDER_ID);

                this.containerService.Init(item.Key);

                // A null Order after Init takes the create path. Otherwise a customer mismatch
                // throws a BusinessException and stops the remaining groups.
                if (this.containerService.Order == null)
                {
                    this.containerService.Create(new ShippingContainerEditDTO()
                    {
                        SHIPPING_CONTAINER_ID = item.Key,
                        CUSTOMER_ID = customer.CUSTOMER_ID,
                        CUSTOMER_NAME = customer.CUSTOMER_NAME,
                        CONTAINER_CREATION_MODE = ShippingContainerCreateMode.EDI
                    });
                }
                else
                {
                    if (this.containerService.Order.CUSTOMER_ID != customer.CUSTOMER_ID)
                        throw new BusinessException($"容器{item.Key}客户不一致");
                }

                this.containerService.AddDetails(item.ToList());
            }
        }

        /// <summary>
        /// 校验是否有客户ID为空
        /// </summary>
        private void CheckCustomerEmpty(List<shipping_pick_detail> datas)
        {
            var shippingOrderIds = datas.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            var shippingOrderIdNoCustomers = this.shippingRelatedData.Parters.Where(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID) && string.IsNullOrEmpty(x.CUSTOMER_ID))
                .Select(c => c.SHIPPING_ORDER_ID).ToList();
            // The exception lists every order ID whose partner has an empty customer. An order
            // with no partner row at all does not trigger this check.
            if (!StringHelper.IsEmpty(shippingOrderIdNoCustomers))
            {
                throw new BusinessException($"出库单{string.Join(",", shippingOrderIdNoCustomers)}客户ID为空");

            }
        }

        /// <summary>
        /// 同一个托盘不能有多个客户ID
        /// </summary>
        private void CheckHasManyCustomer(List<shipping_pick_detail> datas)
        {
            var shippingOrderIds = datas.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            var customerIds = this.shippingRelatedData.Parters.Where(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID)).Select(c => c.CUSTOMER_ID).Distinct().ToList();
            // This is the count of distinct customer IDs across the pallet's orders. For example,
            // two orders with customers C1 and C2 give 2 and throw.
            if (customerIds.Count > 1)
            {
                throw new BusinessException($"当前托盘对应的出库单存在多个客户ID" + string.Join(",", customerIds));

            }
        }



    }
}
