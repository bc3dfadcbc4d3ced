/*
 * Extends IGenerateParams with a GenerateParams method that returns an ICustomizedProcParams
 * object.
 */
using Quantum.Applications.Infrastructure.DataValue.DTO;
using Quantum.Applications.Infrastructure.DataValue;

namespace SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams.Proc
{
    public interface IGenerateProcParams : IGenerateParams
    {
        ICustomizedProcParams GenerateParams();
    }
}
