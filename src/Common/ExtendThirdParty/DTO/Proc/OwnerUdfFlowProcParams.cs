/*
 * Parameter object whose ORDER_ID is passed to the owner UDF-flow stored procedure through the
 * customized-procedure module.
 */
using Quantum.Applications.Infrastructure.DataValue.Attributes;
using Quantum.Applications.Infrastructure.DataValue.DTO;

namespace SCM.WMS7.Service.Common.ExtendThirdParty.DTO.Proc
{
    public class OwnerUdfFlowProcParams : ICustomizedProcParams
    {
        [CustomizedProcParam(1)]
        public string ORDER_ID { get; set; }
    }
}
