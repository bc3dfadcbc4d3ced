using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    public partial class ShippingContainerFilterAfterOrderCancelPickProcess
    {
        private string shippingOrderId;
        private CrudRepositoryBase repo;

        public ShippingContainerFilterAfterOrderCancelPickProcess(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public void Init(string shippingOrderId)
        {
            this.shippingOrderId = shippingOrderId;
        }

        public List<string> Filter(List<string> ids)
        {
            //如果每个容器都生成分拣单，且都被取消，那么全部的容器分拣单都需要取消
            //如果有一个容器分拣单不取消，那么不能覆盖复核全部容器
            //如果头容器的分拣单不存在，那么不能覆盖复核全部容器。
            if (ids.Count == 1 && IsPick)
                return new();

            // Otherwise the containers whose picking was all cancelled are rejected from the list.
            return RejectIsAllCancelContainer(ids);
        }

        /// <summary>Whether the order still holds picked quantity (a pick line with PICKED_QTY above zero) after the cancel.</summary>
        private bool IsPick => repo.GetQueryableByQuery<shipping_pick_detail>(x => x.SHIPPING_ORDER_ID == shippingOrderId && x.PICKED_QTY > 0).Any();

        /// <summary>The given containers less those whose picks (their details' PICK_IDs) were all cancelled: no pick line of theirs keeps picked quantity.</summary>
        private List<string> RejectIsAllCancelContainer(List<string> ids)
        {
            var details = repo.GetQueryableByQuery<shipping_container_detail>(x => ids.Contains(x.SHIPPING_CONTAINER_ID))
                .Select(x => new { x.SHIPPING_CONTAINER_ID, x.PICK_ID }).ToList();
            var pickIds = details.Select(x => x.PICK_ID).Distinct().ToList();
            var pickedIds = repo.GetQueryableByQuery<shipping_pick_detail>(x => pickIds.Contains(x.PICK_ID) && x.PICKED_QTY > 0).Select(x => x.PICK_ID).ToList();
            return ids.Where(id => details.Any(d => d.SHIPPING_CONTAINER_ID == id && pickedIds.Contains(d.PICK_ID))).ToList();
        }
    }
}
