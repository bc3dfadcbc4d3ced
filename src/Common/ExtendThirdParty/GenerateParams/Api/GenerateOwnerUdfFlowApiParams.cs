/*
 * Supplies the order-based request, the response type and the parser for the OwnerUdfFlow call on
 * the REST branch of ExtendThirdPartyProcessor. Init stores the order id, and GenerateParams pairs
 * it with the warehouse id read from the work context at call time.
 */
using Quantum.Applications.Infrastructure.DataValue;
using Quantum.Applications.Infrastructure.DataValue.DTO;
using Quantum.Framework;
using SCM.WMS7.Service.Common.ExtendThirdParty.DTO.Api;
using System;

namespace SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams.Api
{
    public class GenerateOwnerUdfFlowApiParams : IGenerateApiParams, IParse
    {
        private string orderId;

        private IWmsWorkContext unity;

        public GenerateOwnerUdfFlowApiParams(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public void Init(string orderId)
        {
            this.orderId = orderId;
        }

        public ICallApiRequest GenerateParams()
        {
            return new OwnerUdfFlowApiParams
            {
                OrderId = orderId,
                WhGid = CommonMethod.GetWhGidNew(unity)
            };
        }

        public object Parse(object obj)
        {
            // A null or differently typed response gives null; otherwise the response's Msg string
            // becomes the value Execute returns.
            return (obj as OwnerUdfFlowApiResponse)?.Msg;
        }

        public Type GetResponseType()
        {
            return typeof(OwnerUdfFlowApiResponse);
        }
    }

    public class OwnerUdfFlowApiResponse
    {
        public string Msg { get; set; }
    }
}
