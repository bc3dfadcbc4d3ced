/*
 * Builds the serial-number analysis request from one serial number plus the current warehouse id.
 * It unpacks the response into a list of serial numbers. Init must run before GenerateParams, and
 * Parse expects the SerialAnalysisApiResponse type named by GetResponseType.
 */
using Quantum.Applications.Infrastructure.DataValue;
using Quantum.Applications.Infrastructure.DataValue.DTO;
using Quantum.Framework;
using SCM.WMS7.Service.Common.ExtendThirdParty.DTO.Api;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams.Api
{
    public class GenerateSerialAnalysisApiParams : IGenerateApiParams, IParse
    {
        private string serialNo;

        private IWmsWorkContext unity;

        public GenerateSerialAnalysisApiParams(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public void Init(string serialNo)
        {
            this.serialNo = serialNo;
        }

        public ICallApiRequest GenerateParams()
        {
            return new SerialAnalysisApiParams
            {
                SerialNo = serialNo,
                WhGid = CommonMethod.GetWhGidNew(unity)
            };
        }

        public object Parse(object obj)
        {
            // Returns the List<string> itself, or null when the response is missing or of another
            // type.
            return (obj as SerialAnalysisApiResponse)?.SerialNos;
        }

        public Type GetResponseType()
        {
            return typeof(SerialAnalysisApiResponse);
        }
    }

    public class SerialAnalysisApiResponse
    {
        public List<string> SerialNos { get; set; }
    }
}
