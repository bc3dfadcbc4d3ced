/*
 * Saves a shipping operation log. CreateOperationInfo is mapped to shipping_operation,
 * SHIPPING_ORDER_ID is set from the business id, and the row is inserted through the repository.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.OperationLog.CreateOperation
{
    public class ShippingOperationProcessor : ICreateOperation
    {
        private CrudRepositoryBase repo;

        public ShippingOperationProcessor(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }


        public void SaveOperation(CreateOperationInfo operation)
        {
            var model = WmsAutoMapper.Mapper.Map<CreateOperationInfo, shipping_operation>(operation);
            model.SHIPPING_ORDER_ID = operation.BUSSINESS_ID;
            repo.Insert(model);
        }
    }
}
