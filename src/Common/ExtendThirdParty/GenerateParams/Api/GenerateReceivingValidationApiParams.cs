/*
 * Turns a receipt_detail_history row into the REST request for receiving validation and reads the
 * Msg back from the response. Init must store the row before GenerateParams maps it. The warehouse
 * id always comes from the work context rather than from the row.
 */
using Quantum.Applications.Infrastructure.DataValue;
using Quantum.Applications.Infrastructure.DataValue.DTO;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ExtendThirdParty.DTO.Api;
using System;

namespace SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams.Api
{
    public class GenerateReceivingValidationApiParams : IGenerateApiParams, IParse
    {
        private receipt_detail_history rdh;
        private IWmsWorkContext unity;

        public GenerateReceivingValidationApiParams(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public void Init(receipt_detail_history rdh)
        {
            this.rdh = rdh;
        }

        public ICallApiRequest GenerateParams()
        {
            ReceivingValidationApiParams model = SCM.WMS7.DTO.AutoMapper.Map<receipt_detail_history, ReceivingValidationApiParams>(
                rdh, NamedMethod.Underscore, NamedMethod.PascalCase);
            // Set after mapping, so the work context's warehouse id overrides whatever value the
            // mapping copied.
            model.WhGid = CommonMethod.GetWhGidNew(unity);
            return model;
        }

        public object Parse(object obj)
        {
            // A null or differently typed response gives null; otherwise Msg is returned as the
            // validation result.
            return (obj as ReceivingValidationApiResponse)?.Msg;
        }

        public Type GetResponseType()
        {
            return typeof(ReceivingValidationApiResponse);
        }
    }

    public class ReceivingValidationApiResponse
    {
        public string Msg { get; set; }
    }
}
