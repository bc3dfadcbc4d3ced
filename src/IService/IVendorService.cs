/*
 * Declares vendor search, get, save, batch save and delete; search comes in both a query-DTO form
 * and a vendor entity form.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IVendorService
    {
        List<VendorQueryDTO> GetVendorQueryDTOByParam(SearchParameters seachParameters);
        /// <summary>
        /// saveOrUpdate
        /// </summary>
        /// <param name="vendorDTO"></param>
        /// <returns></returns>
        bool SaveVendor(VendorEditDTO vendorDTO);
        VendorEditDTO GetVendorEditDTOById(string vendorID);

        bool DeleteVendorById(List<string> vendorIDs);

        void BatchSaveVendors(List<VendorEditDTO> vendorDTOs);
        /// <summary>
        /// Returns model entities from the same kind of search input as the DTO search.
        /// </summary>
        List<Model.Models.vendor> Search(SearchParameters searchParam);
    }
}
