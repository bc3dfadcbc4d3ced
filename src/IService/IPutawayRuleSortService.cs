/*
 * Declares search, lookup, create, edit and delete for putaway rule sort rows, which are keyed by
 * a string guid.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IPutawayRuleSortService
    {
        List<putaway_rule_sort> Search(SearchParameters searchParameters);
        PutawayRuleSortEditDTO GetEditDtoById(string guId);
        void Create(PutawayRuleSortEditDTO editDto);
        void Edit(PutawayRuleSortEditDTO editDto);
        /// <summary>
        /// Takes a list of guids, so several rows can go in one call.
        /// </summary>
        void Delete(List<string> guIds);
    }
}
