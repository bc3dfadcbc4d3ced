/*
 * Declares plain CRUD for random count rules: search and get return inv_random_count_rule
 * entities, Create returns a string from the edit DTO, and Edit and Delete return nothing.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IInvRandomCountRuleService
    {
        List<inv_random_count_rule> Search(SearchParameters search);
        inv_random_count_rule Get(string ruleId);
        string Create(InvRandomCountRuleEditDTO rule);
        void Edit(InvRandomCountRuleEditDTO rule);
        void Delete(string ruleId);
    }
}
