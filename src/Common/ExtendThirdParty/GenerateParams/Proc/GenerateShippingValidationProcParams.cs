/*
 * Maps a v_shipping_pick_list row to ShippingValidationProcParams through WmsAutoMapper for the
 * stored-procedure branch. Init must supply the row before GenerateParams runs, and no warehouse
 * id is added.
 */
using Quantum.Applications.Infrastructure.DataValue.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ExtendThirdParty.DTO.Proc;

namespace SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams.Proc
{
    public class GenerateShippingValidationProcParams : IGenerateProcParams
    {
        private v_shipping_pick_list pick;

        public void Init(v_shipping_pick_list pick)
        {
            this.pick = pick;
        }

        public ICustomizedProcParams GenerateParams()
        {
            return WmsAutoMapper.Mapper.Map<v_shipping_pick_list, ShippingValidationProcParams>(pick);
        }
    }
}
