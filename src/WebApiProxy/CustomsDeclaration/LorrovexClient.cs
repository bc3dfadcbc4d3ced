/*
 * Posts search parameters to a fixed endpoint on the configuration API and returns the serial
 * detail list, using one shared instance held in a static field.
 */
using ApiClientEx = SCM.WMS7.Proxy.ApiClientEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Configration.DTO;
using SCM.Configration.DTO.Customization.Lorrovex;
using SCM.WMS7.Proxy;
using System.Collections.Generic;
namespace SCM.WMS7.Service.WebApiProxy.CustomsDeclaration
{
    public class LorrovexClient
    {
        static readonly LorrovexClient instance = new LorrovexClient();
        private LorrovexClient()
        {
        }

        public static LorrovexClient GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Returns null rather than throwing when the call reports failure, so callers must check
        /// for null before enumerating.
        /// </summary>
        public IEnumerable<MESSerialDetailDTO> GetMESSerialDetailList(SearchParameters searchParamsters )
        {

            // The request goes to the configuration API's Lorrovex endpoint.
            var result = ApiClient.Post<List<MESSerialDetailDTO>, SearchParameters>(ApiClientEx.PublicConst.ConfigrationApiUrl, "Lorrovex/GetMESSerialDetailList", searchParamsters, "",true);
            if (result.Success)
            {
                return result.v;
            }
          
            return null;
        }
    }
}
