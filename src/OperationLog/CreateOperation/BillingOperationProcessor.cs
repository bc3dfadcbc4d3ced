/*
 * Saves a billing operation log. CreateOperationInfo is mapped to billing_operation, BILLING_ID is
 * set from the business id, and the row is inserted through the repository.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.OperationLog.CreateOperation
{
    public class BillingOperationProcessor : ICreateOperation
    {
        private CrudRepositoryBase repo;

        public BillingOperationProcessor(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public void SaveOperation(CreateOperationInfo operation)
        {
            var model = WmsAutoMapper.Mapper.Map<CreateOperationInfo, billing_operation>(operation);
            model.BILLING_ID = operation.BUSSINESS_ID;
            repo.Insert(model);
        }
    }
}
