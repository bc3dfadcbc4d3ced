/*
 * Combines IGenerateParams and IParse. GenerateParams returns an ICallApiRequest, Parse maps one
 * object to another, and GetResponseType returns a Type.
 */
using Quantum.Applications.Infrastructure.DataValue;
using Quantum.Applications.Infrastructure.DataValue.DTO;
using System;

namespace SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams.Api
{
    public interface IGenerateApiParams : IGenerateParams,IParse
    {
        ICallApiRequest GenerateParams();
        object Parse(object obj);
        Type GetResponseType();
    }
}
