/*
 * Wraps the order id given to Init into OwnerUdfFlowProcParams for the stored-procedure branch.
 * Unlike the API generators, it needs no work context and sends no warehouse id.
 */
using Quantum.Applications.Infrastructure.DataValue.DTO;
using SCM.WMS7.Service.Common.ExtendThirdParty.DTO.Proc;

namespace SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams.Proc
{
    public class GenerateOwnerUdfFlowProcParams : IGenerateProcParams
    {
        private string orderId;

        public void Init(string orderId)
        {
            this.orderId = orderId;
        }

        public ICustomizedProcParams GenerateParams()
        {
            return new OwnerUdfFlowProcParams()
            {
                ORDER_ID = orderId
            };
        }
    }
}
