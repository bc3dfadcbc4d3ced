/*
 * Declares data access for tt_dorletix_loc_lot_package_number rows. Reads return model entities,
 * and writes take LocLotPackageNumberEditDTO instances.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.CustomsDeclaration.Dorletix;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    /// <summary>
    /// Create, read, update and delete operations on tt_dorletix_loc_lot_package_number rows.
    /// </summary>
    public interface ILocLotPackageNumberAppService
    {
        List<tt_dorletix_loc_lot_package_number> Search(SearchParameters search);

        tt_dorletix_loc_lot_package_number Get(string id);

        void Create(LocLotPackageNumberEditDTO editDto);

        /// <summary>
        /// Takes a list of edit DTOs, where Create takes one, and returns nothing.
        /// </summary>
        void BatchCreate(List<LocLotPackageNumberEditDTO> editDtos);

        void Edit(LocLotPackageNumberEditDTO editDto);

        /// <summary>
        /// Selects the rows to remove by SearchParameters, not by a single ID as Get does.
        /// </summary>
        void Delete(SearchParameters search);
    }
}
