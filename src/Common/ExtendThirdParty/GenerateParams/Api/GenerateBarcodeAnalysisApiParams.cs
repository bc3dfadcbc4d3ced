/*
 * Builds the request for a barcode analysis REST call and pulls the result out of its response.
 * Init must supply the barcode and owner before GenerateParams runs. GenerateParams adds the
 * warehouse id from the work context. Parse then receives the deserialized object whose type
 * GetResponseType reported.
 */
using Quantum.Applications.Infrastructure.DataValue;
using Quantum.Applications.Infrastructure.DataValue.DTO;
using Quantum.Framework;
using SCM.WMS7.Service.Common.ExtendThirdParty.DTO.Api;
using System;

namespace SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams.Api
{
    public class GenerateBarcodeAnalysisApiParams : IGenerateApiParams, IParse
    {
        private string barcode;

        private string ownerId;

        private IWmsWorkContext unity;

        public GenerateBarcodeAnalysisApiParams(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public void Init(string barcode, string ownerId)
        {
            this.barcode = barcode;
            this.ownerId = ownerId;
        }

        public ICallApiRequest GenerateParams()
        {
            return new BarcodeAnalysisApiParams
            {
                Barcode = barcode,
                OwnerId = ownerId,
                WhGid = CommonMethod.GetWhGidNew(unity)
            };
        }

        public object Parse(object obj)
        {
            // Anything that is not a BarcodeAnalysisResponse, null included, yields null instead
            // of throwing.
            if (!(obj is BarcodeAnalysisResponse response)) return default;
            return response.Result;
        }

        public Type GetResponseType()
        {
            return typeof(BarcodeAnalysisResponse);
        }
    }

    public class BarcodeAnalysisResponse
    {
        public object Result { get; set; }
    }
}
