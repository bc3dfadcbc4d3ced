/*
 * Parameter generator whose GenerateParams returns customized procedure parameters as
 * ICustomizedProcParams.
 */
using Quantum.Applications.Infrastructure.DataValue.DTO;

namespace SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams.Proc
{
    public interface IGenerateProcParams : IGenerateParams
    {
        ICustomizedProcParams GenerateParams();
    }
}
