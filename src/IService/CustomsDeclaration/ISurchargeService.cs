/*
 * Declares CRUD and status-update operations for surcharge records, searched through the dynamic
 * SearchParameters model.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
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
        /// Takes its ids as one string rather than a list.
        /// </summary>
        void delete(string ids);
    }
}
