/*
 * Search, get, create, edit, status update and delete for surcharge records, with every write
 * passed as SurchargeEditDTO.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    public interface ISurchargeService
    {

        List<surcharge> Search(SearchParameters search);

        surcharge Get(string id);

        string Create(SurchargeEditDTO editDto);

        void Edit(SurchargeEditDTO editDto);

        void UpdateSataus(SurchargeEditDTO editDto);

        /// <summary>
        /// The ids arrive as one string rather than a list.
        /// </summary>
        void delete(string ids);
    }
}
