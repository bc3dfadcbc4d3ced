/*
 * Combines parameter generation and parsing for API calls: GenerateParams builds an
 * ICallApiRequest, Parse is redeclared with new, and GetResponseType returns a Type.
 */
using Quantum.Applications.Infrastructure.DataValue;
using Quantum.Applications.Infrastructure.DataValue.DTO;
using System;

namespace SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams.Api
{
    public interface IGenerateApiParams : IGenerateParams, IParse
    {
        ICallApiRequest GenerateParams();

        new object Parse(object obj);
        Type GetResponseType();
    }
}
