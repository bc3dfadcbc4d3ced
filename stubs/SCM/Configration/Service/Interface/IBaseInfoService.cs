// Stand-in for another system of the suite (SCM.Configration.Service.Interface), which can't be had: the
// configuration service's base-info contract, declared from its uses in src/. SCM.StandIns.ConfigrationBaseInfoService
// implements it; the host registers that class for the interface.
using System.Collections.Generic;
using SCM.Configration.DTO.Edit;

namespace SCM.Configration.Service.Interface
{
    public interface IBaseInfoService
    {
        /// <summary>Saves the vendors: one already kept under the same VendorID is replaced.</summary>
        void SaveVendorBatch(List<VendorEditDTO> vendorDTOList);
    }
}
