using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Other.OperationJobExecution;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Proxy.ApiDataDTO;

namespace SCM.WMS7.Proxy.ThirdParty
{
    /// <summary>
    /// The OMS's business calls, made through <see cref="OMSAPIServiceProxy"/> for the signed-in
    /// user's tenant, on the OMS service's routes ("SCMOMSService/{method}", as the other OMS calls
    /// of the code use).
    /// </summary>
    public class SCMOMSClient
    {
        private static readonly SCMOMSClient instance = new SCMOMSClient();

        private SCMOMSClient() { }

        public static SCMOMSClient GetInstance()
        {
            return instance;
        }

        private static OMSAPIServiceProxy Proxy => new OMSAPIServiceProxy(UserContext.GetLoginUser()?.TTID);

        /// <summary>Deletes the receivables of the ids in the OMS; one result per id.</summary>
        public SCM.Message.DTO.BatchResult DeleteBillingReceivable(BatchArgs args)
        {
            return Proxy.Call<BatchArgs, SCM.Message.DTO.BatchResult>("SCMOMSService/DeleteBillingReceivable", args);
        }

        /// <summary>Writes a receipt's UDF values back to the OMS order.</summary>
        public void UpdateReceiptUdf(OmsReceiptUdfDTO udf)
        {
            Proxy.Call<OmsReceiptUdfDTO, object>("SCMOMSService/UpdateReceiptUdf", udf);
        }

        /// <summary>Writes an ownership transfer's UDF values back to the OMS order.</summary>
        public void UpdateOTransferUdf(OmsOTransferUdfDTO udf)
        {
            Proxy.Call<OmsOTransferUdfDTO, object>("SCMOMSService/UpdateOTransferUdf", udf);
        }

        /// <summary>The OMS contract applications that match the search.</summary>
        public List<ContractApplyDTO> TorbezaGetContractApplyList(SearchParameters searchParameters)
        {
            return Proxy.Call<SearchParameters, List<ContractApplyDTO>>("SCMOMSService/TorbezaGetContractApplyList", searchParameters);
        }

        /// <summary>The OMS vendor/SKU lot rows that match the search.</summary>
        public List<BrinezoVendorSkuLotDTO> BrinezoGetVendorSkuLotList(SearchParameters searchParameters)
        {
            return Proxy.Call<SearchParameters, List<BrinezoVendorSkuLotDTO>>("SCMOMSService/BrinezoGetVendorSkuLotList", searchParameters);
        }
    }
}
