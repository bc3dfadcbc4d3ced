/*
 * Declares random count rules: search, get by id, create, edit and delete. Create returns a
 * string, while edit and delete return nothing.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.ServiceModel;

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
