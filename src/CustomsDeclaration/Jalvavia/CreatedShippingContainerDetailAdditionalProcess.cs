/*
 * Adds picked details to an open shipping container, then refreshes the container's net weight and
 * volume totals. Init supplies the container id and detail UDF settings. Exceute loads the
 * container, requires it to exist and be in New status, and hands it to the container service to
 * create the details. It then recalculates only the details that the service reports as created.
 * The container totals are adjusted by taking out those details' old values and adding back their
 * recalculated ones.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Api;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration.Jalvavia
{
    public class CreatedShippingContainerDetailAdditionalProcess : IDataProcessor<shipping_pick_detail>
    {
        string shippingContainerId;
        UDFSettingDTO detailUdf;
        CrudRepositoryBase repo;
        IShippingContainerServiceNew shippingContainerServiceNew;

        public CreatedShippingContainerDetailAdditionalProcess( CrudRepositoryBase repo , IShippingContainerServiceNew shippingContainerServiceNew)
        {
            this.shippingContainerServiceNew = shippingContainerServiceNew;
            this.repo = repo;
        }

        public void Init(string shippingContainerId, UDFSettingDTO detailUdf)
        {
            this.shippingContainerId = shippingContainerId;
            this.detailUdf = detailUdf;
        }

        public void Exceute(List<shipping_pick_detail> data)
        {
            // With empty data or no container id there is nothing to do, so no lookup or
            // validation runs.
            if (data == null || !data.Any() || string.IsNullOrEmpty(this.shippingContainerId))
            {
                return;
            }
            var Order = repo.GetByID<shipping_container>(shippingContainerId);
            if(Order == null)
            {
                throw new BusinessException($"{C.R("SHIPPING_CONTAINER_ID")}{shippingContainerId},数据不存在或已删除");
            }
            if(Order.STATUS != ShippingContainerStatus.New)
            {
                throw new BusinessException($"{C.R("SHIPPING_CONTAINER_ID")}{shippingContainerId},非开放状态");
            }
            // Init and SetDetailUdf come before AddDetails, and GetCreatedDetails is read
            // afterwards to get the rows just added.
            shippingContainerServiceNew.Init(Order);
            shippingContainerServiceNew.SetDetailUdf(detailUdf);
            shippingContainerServiceNew.AddDetails(data);

            // 更新分装号的体积和重量
            UpdateWeightAndVolume(Order, shippingContainerServiceNew.GetCreatedDetails());
        }

        private void UpdateWeightAndVolume(shipping_container Order, List<shipping_container_detail> details)
        {
            // Old detail totals are taken out only when the container total is positive, while the
            // new totals are added at the end either way. Example: a total of 100 with details
            // summing to 30 becomes 70, and recalculated sums of 36 bring it to 106.
            if (Order.TOTAL_NET_WGT.GetValueOrDefault() > 0)
            {
                Order.TOTAL_NET_WGT = Order.TOTAL_NET_WGT.GetValueOrDefault() - details.Sum(n => n.TOTAL_NET_WGT);
            }
            if (Order.TOTAL_VOLUME.GetValueOrDefault() > 0)
            {
                Order.TOTAL_VOLUME = Order.TOTAL_VOLUME.GetValueOrDefault() - details.Sum(n => n.TOTAL_VOLUME);
            }
            // A failure, such as a non-numeric SCONTAINER_DUDF1, is logged and swallowed. Details
            // processed before it keep their new values, the rest keep their old ones, and the
            // totals below are still added.
            try
            {
                details.ForEach(n =>
                {
                    string ownerId = n.OWNER_ID;
                    string skuId = n.SKU_ID;
                    string packId = repo.Get<sku>(s => s.OWNER_ID == ownerId && s.SKU_ID == skuId)?.PACK_ID;
                    // Volume comes from pack level "3" of each detail's own SKU.
                    var volume = repo.Get<pack_detail>(p => p.PACK_ID == packId && p.PACK_LEVEL == "3")?.VOLUME;
                    n.TOTAL_VOLUME = new decimal?(CommonMethod.GetDecMultiply(volume, n.SCONTAINER_QTY));
                    // SCONTAINER_DUDF1 acts as a per-unit net weight and defaults to 1 when empty.
                    // Example: 2.5 with quantity 4 gives 10.
                    n.TOTAL_NET_WGT = new decimal?(CommonMethod.GetDecMultiply(string.IsNullOrEmpty(n.SCONTAINER_DUDF1) ? 1 : Convert.ToDecimal(n.SCONTAINER_DUDF1), n.SCONTAINER_QTY));
                });
            }
            catch (Exception ex)
            {
                LogEx.LogError(string.Format("UpdateWeightAndVolume报错：{0}", (object)ex));
            }
            // Sum skips null detail totals, so a detail left null adds nothing.
            Order.TOTAL_NET_WGT = Order.TOTAL_NET_WGT.GetValueOrDefault() + details.Sum(n => n.TOTAL_NET_WGT);
            Order.TOTAL_VOLUME = Order.TOTAL_VOLUME.GetValueOrDefault() + details.Sum(n => n.TOTAL_VOLUME);
        }
    }
}
