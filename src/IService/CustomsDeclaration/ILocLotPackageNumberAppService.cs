/*
 * Declares record operations for tt_dorletix_loc_lot_package_number. Reads return the model type,
 * while writes take LocLotPackageNumberEditDTO, either singly or as a batch.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.CustomsDeclaration.Dorletix;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    public interface ILocLotPackageNumberAppService
    {
        List<tt_dorletix_loc_lot_package_number> Search(SearchParameters search);
        tt_dorletix_loc_lot_package_number Get(string id);
        void Create(LocLotPackageNumberEditDTO editDto);
        void BatchCreate(List<LocLotPackageNumberEditDTO> editDtos);
        void Edit(LocLotPackageNumberEditDTO editDto);
        /// <summary>
        /// Deletion is selected by SearchParameters, not by a single id.
        /// </summary>
        void Delete(SearchParameters search);
    }
}
