using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System.Collections.Generic;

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
    }
}
