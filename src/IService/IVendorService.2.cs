/*
 * Declares vendor search, save, batch save, lookup and delete. Search returns vendor entities,
 * while GetVendorQueryDTOByParam returns query DTOs from the same kind of SearchParameters.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IVendorService
    {
        List<VendorQueryDTO> GetVendorQueryDTOByParam(SearchParameters seachParameters);
        bool SaveVendor(VendorEditDTO vendorDTO);
        VendorEditDTO GetVendorEditDTOById(string vendorID);
        bool DeleteVendorById(List<string> vendorIDs);
        void BatchSaveVendors(List<VendorEditDTO> vendorDTOs);
        List<vendor> Search(SearchParameters searchParam);
    }
}
