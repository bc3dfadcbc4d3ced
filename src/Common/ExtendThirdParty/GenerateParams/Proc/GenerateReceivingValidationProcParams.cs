/*
 * Maps a receipt_detail_history row to ReceivingValidationProcParams through WmsAutoMapper for the
 * stored-procedure branch. Init must supply the row before GenerateParams runs, and no warehouse
 * id is added.
 */
using Quantum.Applications.Infrastructure.DataValue.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ExtendThirdParty.DTO.Proc;

namespace SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams.Proc
{
    public class GenerateReceivingValidationProcParams : IGenerateProcParams
    {
        private receipt_detail_history rdh;

        public void Init(receipt_detail_history rdh)
        {
            this.rdh = rdh;
        }

        public ICustomizedProcParams GenerateParams()
        {
            return WmsAutoMapper.Mapper.Map<receipt_detail_history, ReceivingValidationProcParams>(rdh);
        }
    }
}
