// Stand-in for another system of the suite: the configuration service's base-info service
// (SCM.Configration.Service.Interface.IBaseInfoService), which can't be had. It keeps the vendors it is given
// in SCM.StandIns.SuiteStore, one per VendorID; the host registers this class for the interface.
using System;
using System.Collections.Generic;
using SCM.Configration.DTO.Edit;
using SCM.Configration.Service.Interface;

namespace SCM.StandIns
{
    public class ConfigrationBaseInfoService : IBaseInfoService
    {
        public void SaveVendorBatch(List<VendorEditDTO> vendorDTOList)
        {
            foreach (var vendor in vendorDTOList ?? new List<VendorEditDTO>())
            {
                if (vendor == null)
                    continue;
                SuiteStore.Upsert(vendor, kept => string.Equals(kept.VendorID, vendor.VendorID, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
